/*
 * Builds the set of result matchers used when publishing test results, one for each supported test
 * runner or report format, all registered as defaults through the base provider.
 */
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    public class TestResultMatcherProvider : ServiceProviderBase<ITestRunnerResultMatcher, TestRunnerResultMatcherArgs>
    {
        /// <summary>
        /// Detection rules differ among these matchers: SpecRun accepts any identifier that
        /// contains "specrun", while Behave and pytest-bdd require their exact executor identifier.
        /// </summary>
        public TestResultMatcherProvider()
        {
            RegisterDefault(new MsTestTestResultMatcher());
            RegisterDefault(new NUnitTestRunnerResultMatcher());
            RegisterDefault(new XUnitTestRunnerResultMatcher());
            RegisterDefault(new SpecRunTestResultMatcher());
            RegisterDefault(new CucumberJsonResultMatcher());
            RegisterDefault(new PythonBehaveTestResultMatcher());
            RegisterDefault(new CucumberJavaTestResultMatcher());
            RegisterDefault(new PyTestBddTestResultMatcher());
            RegisterDefault(new CucumberJsJUnitXmlResultMatcher());
            RegisterDefault(new JestCucumberTestResultMatcher());
            RegisterDefault(new CypressCucumberJsonResultMatcher());
            RegisterDefault(new HiptestJsonResultMatcher());
        }
    }
}
