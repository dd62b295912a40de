/*
 * Reports a scenario as skipped. Initialize traces the reason unless Silent is set, protects any
 * linked remote test case from removal, and always returns false. ScenarioTaskBase then counts it
 * as skipped and never calls Synchronize.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class SkippedLocalTestCaseTask : ScenarioTaskBase
    {
        private string _reason;
        protected readonly TestCaseIdentifier _testCaseId;
        public bool Silent { get; set; }

        public SkippedLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string _reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory) : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Skipped)
        {
            this._reason = _reason;
            _testCaseId = testCaseId;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            if (!Silent)
            {
                context.Tracer.TraceTaskStartMessage(this, LocalTestCase.Name + " => skipped (" + _reason + ")");
            }
            // A skipped scenario that is already linked keeps its remote test case in scope; a
            // null id means there is nothing to protect.
            if (_testCaseId != null)
            {
                context.RemoteScopeManager.DoNotRemoveTestCase(_testCaseId, TestCaseSyncContext);
            }

            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }
    }
}
