namespace BelroDor.AzureDevOps.Parsing;

/// <summary>
/// Represents a test case (or scenario) in a feature file.
/// </summary>
public interface ILocalTestCase
{
    /// <summary>
    /// Name of the test case / scenario.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Describes the test case / scenario. Normally this is empty in feature files.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Name of the test case / scenario (or rule within in feature file if supported by the parser) e.g. @rule:&lt;name&gt;
    /// </summary>
    string TestedRule { get; }

    /// <summary>
    /// List of test case tags in the feature file (excluding the scenario outline example table tags).
    /// </summary>
    ILocalTestCaseTag[] Tags { get; }

    /// <summary>
    /// Test case / scenario link data, if the test case / scenario has been linked in a past synchronization. Otherwise null.
    /// </summary>
    TestCaseLink TestCaseLink { get; }

    /// <summary>
    /// Indicates whether this test case / scenario is a Scenario Outline (data driven test).
    /// </summary>
    bool IsDataDrivenTest { get; }

    /// <summary>
    /// For data driven test cases (Scenario Outline), this list consists of the table rows in the example.
    /// </summary>
    LocalTestCaseDataRow[] DataRows { get; }

    /// <summary>
    /// Number of test cases defined by this feature file (relevant for data driven test cases)
    /// </summary>
    int TestCount { get; }
}
