using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Task factory for push: linked scenarios are updated, unlinked ones get a new test case.
    /// </summary>
    public class PushTaskFactory : ScenarioDefinitionTaskFactoryBase
    {
        private readonly SyncSettings _settings;

        public PushTaskFactory(IObjectContainer container, ScenarioDefinitionServices scenarioDefinitionServices, SyncSettings settings)
            : base(scenarioDefinitionServices, container, "Synchronizing")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateScenarioSynchronizationTask(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            IBelroDorTask createdTask;

            if (HandleScopeAndFilter(scenarioDefinitionContext, out createdTask))
                return createdTask;

            int testCaseId;
            string tagPrefix;
            if (ShouldSyncExistingItems(scenarioDefinitionContext, out testCaseId, out tagPrefix))
                return UpdateScenarioDefinitionTask(scenarioDefinitionContext, testCaseId, tagPrefix);
            else
                return LinkScenarioDefinitionTask(scenarioDefinitionContext);
        }

        /// <summary>
        /// A scenario flagged to link to the branch is treated as unlinked, so the retry after a
        /// branch conflict produces a link task instead of another update.
        /// </summary>
        protected override bool ShouldSyncExistingItems(ScenarioDefinitionContext scenarioDefinitionContext, out int testCaseId, out string tagPrefix)
        {
            if (scenarioDefinitionContext.ShouldLinkToBranch)
            {
                testCaseId = 0;
                tagPrefix = null;
                return false;
            }

            return base.ShouldSyncExistingItems(scenarioDefinitionContext, out testCaseId, out tagPrefix);
        }
        private IBelroDorTask UpdateScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, int testCaseId, string tagPrefix)
        {
            return _container.CreateWithResolvedArgs<UpdateScenarioDefinitionTask>(scenarioDefinitionContext, testCaseId, tagPrefix);
        }

        private IBelroDorTask LinkScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            // When a branch tag prefix is set, new links use it instead of the test case tag
            // prefix.
            var createdTaskTagPrefix = _settings.BranchTagPrefix ?? _settings.TestCaseTagPrefix;
            return _container.CreateWithResolvedArgs<LinkScenarioDefinitionTask>(createdTaskTagPrefix, scenarioDefinitionContext);
        }
    }
}
