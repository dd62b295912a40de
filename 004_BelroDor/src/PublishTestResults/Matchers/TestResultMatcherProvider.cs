/*
 * Registers one default instance of each built-in test result matcher in the constructor, through
 * ServiceProviderBase. The matchers shown here accept a run in CanProcess by checking its test
 * framework identifier. Which registered matcher is used for a given TestRunnerResultMatcherArgs
 * is left to the base provider.
 */
using BelroDor.Plugins;

namespace BelroDor.PublishTestResults.Matchers;

public class TestResultMatcherProvider : ServiceProviderBase<ITestRunnerResultMatcher, TestRunnerResultMatcherArgs>
{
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
        RegisterDefault(new CucumberJavaSurefireTestResultMatcher());
        RegisterDefault(new CypressCucumberJsonResultMatcher());
        RegisterDefault(new HiptestJsonResultMatcher());
        RegisterDefault(new CucumberMessagesTestResultMatcher());
    }
}
