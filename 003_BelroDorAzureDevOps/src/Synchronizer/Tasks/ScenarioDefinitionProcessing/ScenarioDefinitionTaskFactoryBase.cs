using BoDi;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Shared logic for choosing a task per scenario: scope first, then the tag filter, then
    /// linkage.
    /// </summary>
    public abstract class ScenarioDefinitionTaskFactoryBase : IScenarioDefinitionTaskFactory
    {
        protected readonly ScenarioDefinitionServices _scenarioDefinitionServices;
        protected readonly IObjectContainer _container;

        public abstract IBelroDorTask CreateScenarioSynchronizationTask(ScenarioDefinitionContext scenarioDefinitionContext);
        public string ProcessMethodLabel { get; }

        protected ScenarioDefinitionTaskFactoryBase(ScenarioDefinitionServices scenarioDefinitionServices, IObjectContainer container, string processMethodLabel)
        {
            ProcessMethodLabel = processMethodLabel;
            _scenarioDefinitionServices = scenarioDefinitionServices;
            _container = container;
        }

        /// <summary>
        /// Returns true with a task when the scenario is out of scope or filtered out; false with
        /// null means normal synchronization should go on.
        /// </summary>
        protected virtual bool HandleScopeAndFilter(ScenarioDefinitionContext scenarioDefinitionContext, out IBelroDorTask createdTask)
        {
            if (!_scenarioDefinitionServices.IsInScope(scenarioDefinitionContext))
                createdTask = OutOfScopeScenarioDefinitionTask(scenarioDefinitionContext);
            else if (!_scenarioDefinitionServices.IsFiltered(scenarioDefinitionContext))
            {
                // A filtered-out but linked scenario passes its test case id so the skip task can
                // keep that test case in the suite.
                int? testCaseId = null;
                int syncTestCaseId;
                string syncTagPrefix;
                if (ShouldSyncExistingItems(scenarioDefinitionContext, out syncTestCaseId, out syncTagPrefix))
                    testCaseId = syncTestCaseId;
                createdTask = SkippedScenarioDefinitionTask(scenarioDefinitionContext, testCaseId);
            }
            else
                createdTask = null;

            return createdTask != null;
        }

        protected virtual bool ShouldSyncExistingItems(ScenarioDefinitionContext scenarioDefinitionContext, out int testCaseId, out string tagPrefix)
        {
            return _scenarioDefinitionServices.IsLinked(scenarioDefinitionContext, out testCaseId, out tagPrefix);
        }


        protected virtual IBelroDorTask OutOfScopeScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext)
        {
            return _container.CreateWithResolvedArgs<OutOfScopeScenarioDefinitionTask>(scenarioDefinitionContext);
        }

        /// <summary>
        /// A null test case id means there is no linked test case to protect in the suite.
        /// </summary>
        protected virtual IBelroDorTask SkippedScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, int? testCaseId = null)
        {
            return _container.CreateWithResolvedArgs<SkippedScenarioDefinitionTask>(scenarioDefinitionContext, testCaseId);
        }
    }
}
