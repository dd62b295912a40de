using BelroDor.Plugins;

#nullable enable

namespace BelroDor.Parsing
{
    /// <summary>
    /// Represents the local test case source parser service provider.
    /// </summary>
    public class LocalTestCaseContainerParserProvider : ServiceProviderBase<ILocalTestCaseContainerParser, LocalTestCaseContainerParseArgs>
    {
        public LocalTestCaseContainerParserProvider(Gherkin.GherkinLocalTestCaseContainerParser gherkinLocalTestCaseContainerParser)
        {
            // The Gherkin parser is the fallback used when no other parser is chosen for a source
            // file.
            RegisterDefault(gherkinLocalTestCaseContainerParser);
        }
    }
}
