/*
 * Enum of test execution strategies; None is an alias that shares Custom's value.
 */
namespace BelroDor.AzureDevOps.Configuration;

public enum TestExecutionStrategy
{
    Default,
    TestSuiteBasedExecution,
    TestSuiteBasedExecutionWithScenarioOutlineWrappers,
    AssemblyBasedExecution,
    Custom,
    None = Custom
}
