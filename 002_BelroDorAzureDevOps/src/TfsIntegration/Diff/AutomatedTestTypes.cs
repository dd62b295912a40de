/*
 * String constants naming automated test types: unit test, Gherkin and SpecFlow.
 */
namespace BelroDor.AzureDevOps.TfsIntegration.Diff;

public static class AutomatedTestTypes
{
    public const string UnitTestTestType = "Unit Test";

    public const string Gherkin = "Gherkin";

    public const string SpecFlow = "SpecFlow";
}
