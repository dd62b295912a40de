using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.Analyzing;

/// <summary>
/// Also exposes CanProcess and ServiceDescription for the same args type.
/// </summary>
public interface ILocalTestCaseAnalyzer : IService<LocalTestCaseAnalyzerArgs>
{
    /// <summary>
    /// Processes the provided local test case and collects test case data to be synchronized with TFS.
    /// </summary>
    /// <param name="args">Arguments.</param>
    /// <returns>Test case data to be synchronized with TFS.</returns>
    TestCaseSourceData Analyze(LocalTestCaseAnalyzerArgs args);
}
