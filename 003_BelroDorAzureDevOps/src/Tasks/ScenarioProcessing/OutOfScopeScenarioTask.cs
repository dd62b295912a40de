using BelroDor.AzureDevOps.Synchronization;
using System;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Placeholder task for scenarios excluded by the tag scope; it only traces the skip and counts
    /// it as out of scope.
    /// </summary>
    public class OutOfScopeScenarioTask : ScenarioTaskBase
    {
        public OutOfScopeScenarioTask(TestCaseSyncContext testCaseSyncContext, IScenarioTaskFactory scenarioTaskFactory) : base(testCaseSyncContext, scenarioTaskFactory)
        {
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, LocalTestCase.Name + " => out of scope, skipped (tag scope)");

            // Always false, so Synchronize is never reached for this task.
            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }

        protected override void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementOutOfScope();
        }
    }
}
