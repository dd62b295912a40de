/*
 * Supplies analyzers for local test cases, registering the Gherkin analyzer as the default when
 * the provider is built.
 */
using JetBrains.Annotations;
using BelroDor.AzureDevOps.Gherkin;
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.Analyzing
{
    public class LocalTestCaseAnalyzerProvider : ServiceProviderBase<ILocalTestCaseAnalyzer, LocalTestCaseAnalyzerArgs>
    {
        public LocalTestCaseAnalyzerProvider([NotNull] GherkinLocalTestCaseAnalyzer gherkinLocalTestCaseAnalyzer)
        {
            RegisterDefault(gherkinLocalTestCaseAnalyzer);
        }
    }
}
