/*
 * Selects a parser for a source document, with the Gherkin parser registered as the default.
 */
using BelroDor.Gherkin;
using BelroDor.Plugins;

namespace BelroDor.Parsing
{
    public class SourceDocumentParserProvider : ServiceProviderBase<ISourceDocumentParser, SourceDocumentParserArgs>
    {
        public SourceDocumentParserProvider(GherkinSourceDocumentParser gherkinSourceDocumentParser)
        {
            RegisterDefault(gherkinSourceDocumentParser);
        }
    }
}
