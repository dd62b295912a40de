using System;
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Task for scenarios excluded by the tag filter; it never synchronizes.
    /// </summary>
    public class SkippedScenarioDefinitionTask : ScenarioDefinitionTaskBase
    {
        private readonly int? _testCaseId;

        public SkippedScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, int? testCaseId, IScenarioDefinitionTaskFactory scenarioDefinitionTaskFactory)
            : base(scenarioDefinitionContext, scenarioDefinitionTaskFactory)
        {
            _testCaseId = testCaseId;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, ScenarioDefinition.Name + " => skipped (tag filter)", TraceHighlight.Normal);
            // A linked but filtered scenario must not lose its test case from the suite when
            // remaining test cases are removed.
            if (_testCaseId.HasValue)
                context.TestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId.Value);
            return false;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }
    }
}
