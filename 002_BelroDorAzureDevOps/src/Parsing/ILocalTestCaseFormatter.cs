using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.Parsing;

/// <summary>
/// Output is for error messages and holds only the scenario steps.
/// </summary>
public interface ILocalTestCaseFormatter
{
    /// <summary>
    /// Formats a trace string to be displayed in error messages.
    /// The string consists only of the scenario steps.
    /// </summary>
    /// <param name="testCaseSourceData">The test case that contains the scenario</param>
    /// <returns>The trace string of the scenario.</returns>
    string ToTraceString(TestCaseSourceData testCaseSourceData);
}
