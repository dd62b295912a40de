/*
 * Task for a local test case excluded by a filter. It inherits SkippedLocalTestCaseTask unchanged
 * and only adds the IExcludedScenarioTask marker interface.
 */
using BelroDor.Parsing;
using BelroDor.Synchronization;
using TestCaseIdentifier = BelroDor.Synchronization.TestCaseIdentifier;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class FilteredOutScenarioTask : SkippedLocalTestCaseTask, IExcludedScenarioTask
    {
        public FilteredOutScenarioTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId,
            string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory)
            : base(testCaseSyncContext, testCaseId, reason, localTestCaseTaskFactory)
        {
        }
    }
}
