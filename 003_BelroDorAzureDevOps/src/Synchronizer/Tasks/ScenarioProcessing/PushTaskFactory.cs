/*
 * Chooses, for each scenario, the task that pushes it to the server. The base class first decides
 * whether the scenario is out of scope or filtered out. An existing link then yields an update
 * task; otherwise a link task is created. When a scenario context is marked to link to a branch,
 * the existing link is ignored, so a retry produces a link task instead of another update.
 */
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BoDi;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public class PushTaskFactory : ScenarioTaskFactoryBase
    {
        private readonly SyncSettings _settings;

        public PushTaskFactory(IObjectContainer container, ScenarioSyncServices scenarioSyncServices, SyncSettings settings) : base(scenarioSyncServices, container, "Synchronizing")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateScenarioSynchronizationTask(ScenarioSyncContext scenarioSyncContext)
        {
            // Scope and filter decisions take precedence; when one applies, its task is returned
            // as is.
            if (HandleScopeAndFilter(scenarioSyncContext, out var createdTask)) { return createdTask; }

            if (ShouldSyncExistingItems(scenarioSyncContext, out int testCaseId, out string tagPrefix))
            {
                return UpdateScenarioTask(scenarioSyncContext, testCaseId, tagPrefix);
            }
            else
            {
                return LinkScenarioTask(scenarioSyncContext);
            }
        }

        protected override bool ShouldSyncExistingItems(ScenarioSyncContext scenarioSyncContext, out int testCaseId, out string tagPrefix)
        {
            // Set by UpdateScenarioTask before it asks for a retry. Reporting "not linked" here
            // makes the retried task a LinkScenarioTask. The same override also makes the base
            // filter path pass no test case id.
            if (scenarioSyncContext.ShouldLinkToBranch)
            {
                testCaseId = 0;
                tagPrefix = null;
                return false;
            }

            return base.ShouldSyncExistingItems(scenarioSyncContext, out testCaseId, out tagPrefix);
        }

        private IBelroDorTask UpdateScenarioTask(ScenarioSyncContext scenarioSyncContext, int testCaseId, string tagPrefix)
        {
            return _container.CreateWithResolvedArgs<UpdateScenarioTask>(scenarioSyncContext, testCaseId, tagPrefix);
        }

        private IBelroDorTask LinkScenarioTask(ScenarioSyncContext scenarioSyncContext)
        {
            // Without a branch prefix, new links use the regular test case tag prefix.
            var branchTagPrefix = _settings.BranchTagPrefix ?? _settings.TestCaseTagPrefix;
            return _container.CreateWithResolvedArgs<LinkScenarioTask>(branchTagPrefix, scenarioSyncContext);
        }
    }
}
