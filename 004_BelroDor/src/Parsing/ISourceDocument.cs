/*
 * Parsed source file that exposes its project, reference, metadata and tags together with the test
 * cases and requirements found in it. It also gives the updater and keyword parser that belong to
 * that document. GetSource returns the whole text, while GetLocalArtifactSource returns the text
 * of a single artifact.
 */
using BelroDor.Projects;

namespace BelroDor.Parsing
{
    public interface ISourceDocument
    {
        ISyncProject Project { get; }
        ISourceReference SourceReference { get; }
        string Name { get; }
        string Description { get; }
        ILocalArtifactTag[] Tags { get; }
        object SourceObject { get; }

        ILocalTestCase[] LocalTestCases { get; }
        ILocalRequirement[] LocalRequirements { get; }
        ISourceDocumentUpdater Updater { get; }
        IKeywordParser KeywordParser { get; }
        string GetSource();
        string GetLocalArtifactSource(ILocalArtifact localArtifact);
    }
}
