/*
 * Adds the path of the file a Gherkin document was parsed from, so that
 * GherkinExtensions.GetSourceFilePath can return it.
 */
using Gherkin.Ast;

namespace BelroDor.Gherkin
{
    public class GherkinDocumentWithSourcePath : GherkinDocument
    {
        public string SourceFilePath { get; }

        public GherkinDocumentWithSourcePath(Feature feature, Comment[] comments, string sourceFilePath) : base(feature, comments)
        {
            SourceFilePath = sourceFilePath;
        }
    }
}
