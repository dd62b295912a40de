/*
 * A GherkinDocument that also keeps the path of the file it was parsed from, which
 * GetSourceFilePath reads.
 */
#nullable enable
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public class GherkinDocumentWithSourcePath : GherkinDocument
    {
        public string SourceFilePath { get; }

        public GherkinDocumentWithSourcePath(Feature? feature, Comment[]? comments, string sourceFilePath) : base(feature, comments)
        {
            SourceFilePath = sourceFilePath;
        }
    }
}
