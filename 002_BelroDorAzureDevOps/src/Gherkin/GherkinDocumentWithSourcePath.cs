/*
 * Pairs a parsed Gherkin document with the path of the file it came from, which GetSourceFilePath
 * reads back.
 */
using Gherkin.Ast;

namespace BelroDor.AzureDevOps.Gherkin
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
