using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Task factory for pull: linked scenarios get a change task, unlinked ones are only skipped,
    /// since pull never creates test cases.
    /// </summary>
    public class PullTaskFactory : ScenarioDefinitionTaskFactoryBase
    {
        public PullTaskFactory(ScenarioDefinitionServices scenarioDefinitionServices, IObjectContainer container)
            : base(scenarioDefinitionServices, container, "Synchronizing")
        {
        }

        public override IBelroDorTask CreateScenarioSynchronizationTask(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            IBelroDorTask createdTask;

            // Scope and filter are checked first; a task returned here wins over linkage.
            if (HandleScopeAndFilter(scenarioDefinitionContext, out createdTask))
                return createdTask;

            int testCaseId;
            string tagPrefix;
            if (ShouldSyncExistingItems(scenarioDefinitionContext, out testCaseId, out tagPrefix))
                return ChangeScenarioDefinitionTask(scenarioDefinitionContext, testCaseId, tagPrefix);
            else
                return SkippedScenarioDefinitionTask(scenarioDefinitionContext);
        }

        private IBelroDorTask ChangeScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, int testCaseId, string tagPrefix)
        {
            return _container.CreateWithResolvedArgs<ChangeScenarioDefinitionTask>(scenarioDefinitionContext, testCaseId, tagPrefix);
        }
    }
}
