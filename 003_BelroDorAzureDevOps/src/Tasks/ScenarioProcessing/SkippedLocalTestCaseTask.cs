/*
 * Placeholder task for a scenario that is not synchronized. Initialize traces the reason and
 * returns false, so ScenarioTaskBase counts the scenario as skipped and never calls Synchronize.
 */
using System;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public class SkippedLocalTestCaseTask : ScenarioTaskBase
    {
        private readonly TestCaseIdentifier _testCaseId;
        private readonly string _reason;

        public SkippedLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Skipped)
        {
            _testCaseId = testCaseId;
            _reason = reason;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, LocalTestCase.Name + " => skipped (" + _reason + ")");

            // A known test case ID is kept in the static suite, so skipping the scenario does not
            // remove its existing test case from that suite.
            if (_testCaseId != null)
            {
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
            }

            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            // Unreachable through Perform, because Initialize always returns false.
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }
    }
}
