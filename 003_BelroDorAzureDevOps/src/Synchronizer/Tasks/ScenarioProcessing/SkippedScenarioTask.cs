/*
 * Marks a scenario left out by the tag filter. Initialize always returns false, so
 * ScenarioTaskBase counts a skip and never calls Synchronize. When the scenario is linked to a
 * test case, that test case is protected from removal from the static suite.
 */
using System;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class SkippedScenarioTask : ScenarioTaskBase
    {
        /// <summary>
        /// Null when the scenario is not linked to a test case.
        /// </summary>
        private readonly int? _testCaseId;

        public SkippedScenarioTask(ScenarioSyncContext scenarioSyncContext, int? testCaseId, IScenarioTaskFactory scenarioTaskFactory) : base(scenarioSyncContext, scenarioTaskFactory)
        {
            _testCaseId = testCaseId;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, Scenario.Name + " => skipped (tag filter)", TraceHighlight.Normal);

            if (_testCaseId.HasValue)
            {
                // Without this, a linked but filtered test case could be removed from the static
                // suite, which the skipped scenario still uses.
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId.Value);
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
