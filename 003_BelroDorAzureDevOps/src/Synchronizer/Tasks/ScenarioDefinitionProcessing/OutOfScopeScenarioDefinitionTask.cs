using System;
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Task for scenarios outside the tag scope; Initialize always returns false, so Synchronize is
    /// never reached.
    /// </summary>
    public class OutOfScopeScenarioDefinitionTask : ScenarioDefinitionTaskBase
    {
        public OutOfScopeScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, IScenarioDefinitionTaskFactory scenarioDefinitionTaskFactory)
            : base(scenarioDefinitionContext, scenarioDefinitionTaskFactory)
        {
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, ScenarioDefinition.Name + " => out of scope, skipped (tag scope)", TraceHighlight.Normal);
            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }

        /// <summary>
        /// Counted as out of scope rather than as skipped, keeping the two totals apart.
        /// </summary>
        protected override void IncrementSkippedScenarios(SynchronizationContext context)
        {
            context.SummaryAggregator.IncrementOutOfScope();
        }
    }
}
