/*
 * Service that loads one local test run from the given loader arguments.
 */
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.PublishTestResults.Loaders;

public interface ITestResultLoader : IService<TestResultLoaderProviderArgs>
{
    LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args);
}
