/*
 * Links a scenario that has no test case to a newly created one and writes the new id into the
 * scenario's tag. Initialize refuses to run when local changes are disabled, because linking has
 * to edit the feature file. After the tag is replaced, the updater is flushed, the test case is
 * registered in the test suite and success is traced.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class LinkScenarioTask : ScenarioTaskBase
    {
        /// <summary>
        /// Protected so that subclasses can reuse the push synchronizer.
        /// </summary>
        protected readonly PushSynchronizer _synchronizer;

        readonly string _tagPrefix;

        public LinkScenarioTask(string tagPrefix, ScenarioSyncContext scenarioSyncContext, PushSynchronizer synchronizer, IScenarioTaskFactory scenarioTaskFactory) : base(scenarioSyncContext, scenarioTaskFactory)
        {
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, Scenario.Name + " => link to new test case");

            // A false result means Synchronize is not called for this scenario.
            if (context.Settings.DisableLocalChanges)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped because local changes were disabled.", TraceHighlight.Skipped);
                return false;
            }

            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            var newTestCaseId = _synchronizer.LinkScenario(ScenarioSyncContext);

            // With prefix "tc" and new id 123, the tags passed are "@tc:123" and the bare "@tc:".
            context.FeatureFileUpdater.ReplaceTag(Scenario, $"@{_tagPrefix}:{newTestCaseId}", $"@{_tagPrefix}:");
            // Flushed before suite registration so the feature file holds the link before anything
            // further happens.
            context.FeatureFileUpdater.Flush();

            RegisterTestCaseToTestSuite(context);

            context.Tracer.TraceTaskDoneMessage(this, $"Linked to test case #{newTestCaseId}", TraceHighlight.Success);
        }

        public override string ToString()
        {
            return GetType().Name + "('" + Scenario.Name + "', '" + _tagPrefix + "')";
        }
    }
}
