/*
 * Execution strategy choice. None and Custom share the value 4, so they compare equal.
 */
namespace BelroDor.Configuration
{
    public enum TestExecutionStrategy
    {
        Default = 0,
        None = 4,
        TestSuiteBasedExecution = 1,
        TestSuiteBasedExecutionWithScenarioOutlineWrappers = 2,
        AssemblyBasedExecution = 3,
        Custom = 4,
    }
}
