/*
 * Provider of container parsers that starts with the Gherkin parser registered as the default at
 * priority 0. Registering it this way leaves HasCustomServices false.
 */
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Parsing
{
    public class LocalTestCaseContainerParserProvider : ServiceProviderBase<ILocalTestCaseContainerParser, LocalTestCaseContainerParseArgs>
    {
        public LocalTestCaseContainerParserProvider(
            GherkinLocalTestCaseContainerParser gherkinLocalTestCaseContainerParser)
        {
            RegisterDefault(gherkinLocalTestCaseContainerParser);
        }
    }
}
