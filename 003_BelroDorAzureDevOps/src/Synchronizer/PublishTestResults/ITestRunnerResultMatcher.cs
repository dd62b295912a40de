/*
 * Contract for finding, within a loaded LocalTestRun, the result for one scenario produced by a
 * given test runner; CanMatch tests an adapter type name.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public interface ITestRunnerResultMatcher
    {
        TestRunner TestRunner { get; }
        bool CanMatch(string adapterTypeName);
        TestRunUnitTestResult GetTestResult(LocalTestRun localTestRun, string featureName, string scenarioName, string folder, string defaultNamespace, bool isScenarioOutline, BelroDorTracer tracer);
    }
}
