using BelroDor.Integration.TestCaseManagement;
using BelroDor.Analyzing;

namespace BelroDor.Synchronization
{
    /// <summary>
    /// Converting local scenario data to remote work item format for a particular service
    /// </summary>
    public interface ITestCaseFormatter
    {
        string FormatTestCaseTitle(string keyword, string scenarioName);
        TestStepData FormatStep(TestCaseStepSyncData testCaseStepSyncData);
        /// <summary>
        /// Builds one extra step listing the scenario's parameters.
        /// </summary>
        TestStepData FormatParameterListStep(TestCaseParameterDefinition[] parameterDefinitions);
        /// <summary>
        /// Fills an empty action, since the server may not accept empty step fields.
        /// </summary>
        void SetEmptyAction(TestStepData testStepData, string emptyValue);
        void SetEmptyExpectedResult(TestStepData testStepData, string emptyValue);
    }
}
