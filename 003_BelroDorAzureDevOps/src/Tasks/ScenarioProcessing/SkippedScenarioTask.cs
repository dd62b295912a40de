using BelroDor.AzureDevOps.Synchronization;
using System;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Handles scenarios excluded by the tag filter; they are not synchronized, but any linked test
    /// case is protected from removal from the static suite.
    /// </summary>
    public class SkippedScenarioTask : ScenarioTaskBase
    {
        private readonly int? _testCaseId;

        public SkippedScenarioTask(TestCaseSyncContext testCaseSyncContext, int? testCaseId, IScenarioTaskFactory scenarioTaskFactory) : base(testCaseSyncContext, scenarioTaskFactory)
        {
            _testCaseId = testCaseId;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, LocalTestCase.Name + " => skipped (tag filter)");

            // Without this, a filtered-out linked test case could be removed from the static suite
            // because no update task registered it.
            if (_testCaseId != null)
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId.Value);

            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }
    }
}
