/*
 * Contract for finding one scenario's result in a LocalTestRun for a given TestRunner; CanMatch
 * checks an adapter type name, and GetTestResult searches by feature, scenario, file path,
 * namespace and outline flag, tracing through the tracer passed in.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public interface ITestRunnerResultMatcher
    {
        TestRunner TestRunner { get; }
        bool CanMatch(string adapterTypeName);

        TestRunUnitTestResult GetTestResult(
            LocalTestRun localTestRun,
            string featureName,
            string scenarioName,
            string featureFilePath,
            string defaultNamespace,
            bool isScenarioOutline,
            BelroDorTracer tracer);
    }
}
