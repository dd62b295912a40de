/*
 * Enum of three modes for scenario outline automation wrappers, with None as zero.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum ScenarioOutlineAutomationWrappersMode
{
    None,
    IterateThroughExamples,
    UseTestCaseData
}
