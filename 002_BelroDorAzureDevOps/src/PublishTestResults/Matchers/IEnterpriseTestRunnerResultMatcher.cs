namespace BelroDor.AzureDevOps.PublishTestResults.Matchers
{
    /// <summary>
    /// Marks the matchers of the test runners of enterprise tools (e.g. CucumberStudio).
    /// </summary>
    public interface IEnterpriseTestRunnerResultMatcher : ITestRunnerResultMatcher
    {
    }
}
