/*
 * Contract for reading a test result file into a LocalTestRun; Name labels the format.
 */
namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public interface ITestResultLoader
    {
        string Name { get; }
        LocalTestRun LoadTestResult(string resultFilePath);
    }
}
