/*
 * Test result loader service that turns loader arguments into a LocalTestRun.
 */
using BelroDor.Plugins;

namespace BelroDor.PublishTestResults.Loaders;

public interface ITestResultLoader : IService<TestResultLoaderProviderArgs>
{
    LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args);
}
