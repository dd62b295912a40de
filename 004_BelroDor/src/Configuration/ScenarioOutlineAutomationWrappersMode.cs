/*
 * Wrapper mode for scenario outlines; None is zero, the default.
 */
namespace BelroDor.Configuration
{
    public enum ScenarioOutlineAutomationWrappersMode
    {
        None,
        IterateThroughExamples,
        UseTestCaseData,
    }
}
