/*
 * Contract for reading a result file into a LocalTestRun, identified by Name.
 */
namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Loaders
{
    public interface ITestResultLoader
    {
        string Name { get; }

        LocalTestRun LoadTestResult(string resultFilePath);
    }
}
