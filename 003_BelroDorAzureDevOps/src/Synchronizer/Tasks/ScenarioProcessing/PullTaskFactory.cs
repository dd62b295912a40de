/*
 * Picks the task for each scenario in pull mode. The scope and filter handling of the base class
 * comes first, then scenarios linked to an existing test case get a ChangeScenarioTask. Every
 * other scenario gets a skipped task, because pull mode never creates links.
 */
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class PullTaskFactory : ScenarioTaskFactoryBase
    {
        public PullTaskFactory(ScenarioSyncServices scenarioSyncServices, IObjectContainer container)
            : base(scenarioSyncServices, container, "Synchronizing")
        {
        }

        public override IBelroDorTask CreateScenarioSynchronizationTask(ScenarioSyncContext scenarioSyncContext)
        {
            IBelroDorTask overridingSkippingTask;
            // When this returns true, the base class has already chosen a task for this scenario,
            // and that task is used as is.
            if (HandleScopeAndFilter(scenarioSyncContext, out overridingSkippingTask))
                return overridingSkippingTask;

            int testCaseId;
            string tagPrefix;
            // On success, fills testCaseId and tagPrefix for the scenario's existing link.
            if (ShouldSyncExistingItems(scenarioSyncContext, out testCaseId, out tagPrefix))
                return ChangeScenarioTask(scenarioSyncContext, testCaseId, tagPrefix);

            return SkippedScenarioTask(scenarioSyncContext);
        }

        private IBelroDorTask ChangeScenarioTask(ScenarioSyncContext scenarioSyncContext, int testCaseId, string tagPrefix)
        {
            // The test case id and tag prefix are given explicitly; the remaining constructor
            // parameters, such as the PullSynchronizer, are left to the container.
            return _container.CreateWithResolvedArgs<ChangeScenarioTask>(
                scenarioSyncContext, testCaseId, tagPrefix);
        }
    }
}
