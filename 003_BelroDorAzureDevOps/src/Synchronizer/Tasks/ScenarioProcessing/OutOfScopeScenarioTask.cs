/*
 * Stands in for a scenario that lies outside the configured tag scope. Initialize traces the
 * scenario and returns false so that Synchronize is not reached. The skip is counted with
 * IncrementOutOfScope instead of the base class's own skip counting.
 */
using System;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class OutOfScopeScenarioTask : ScenarioTaskBase
    {
        public OutOfScopeScenarioTask(ScenarioSyncContext scenarioSyncContext, IScenarioTaskFactory scenarioTaskFactory)
            : base(scenarioSyncContext, scenarioTaskFactory)
        {
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"{Scenario.Name} => out of scope, skipped (tag scope)");
            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            // Reached only if a caller ignores the false result of Initialize.
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }

        /// <summary>
        /// Replaces the base class's skip counting, so out-of-scope scenarios are counted in their
        /// own category.
        /// </summary>
        protected override void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementOutOfScope();
        }
    }
}
