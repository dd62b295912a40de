/*
 * Registers the injected Gherkin test case analyzer as the default service of this provider of
 * local artifact analyzers.
 */
using BelroDor.Gherkin;
using BelroDor.Plugins;

namespace BelroDor.Analyzing
{
    public class LocalArtifactAnalyzerProvider : ServiceProviderBase<ILocalArtifactAnalyzer, LocalArtifactAnalyzerArgs>
    {
        public LocalArtifactAnalyzerProvider(GherkinLocalTestCaseAnalyzer gherkinLocalTestCaseAnalyzer)
        {
            RegisterDefault(gherkinLocalTestCaseAnalyzer);
        }
    }
}
