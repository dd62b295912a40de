/*
 * Holds the decisions shared by scenario task factories. It holds the sync services and the object
 * container, and it builds tasks for out-of-scope or filtered scenarios. Subclasses call
 * HandleScopeAndFilter first and build their own tasks only when it returns false.
 * ShouldSyncExistingItems is virtual, so an override also changes which test case id a skipped
 * task receives.
 */
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BoDi;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    public abstract class ScenarioTaskFactoryBase : IScenarioTaskFactory
    {
        protected readonly ScenarioSyncServices ScenarioSyncServices;
        protected readonly IObjectContainer _container;
        /// <summary>
        /// Label given by the subclass, for example "Synchronizing" in PushTaskFactory.
        /// </summary>
        public string ProcessMethodLabel { get; }

        protected ScenarioTaskFactoryBase(ScenarioSyncServices scenarioSyncServices, IObjectContainer container, string processMethodLabel)
        {
            ProcessMethodLabel = processMethodLabel;
            ScenarioSyncServices = scenarioSyncServices;
            _container = container;
        }

        public abstract IBelroDorTask CreateScenarioSynchronizationTask(ScenarioSyncContext scenarioSyncContext);

        /// <summary>
        /// Scope is checked before the filter, so an out-of-scope scenario never reaches the
        /// filter. Returns true with a task, or false with createdTask null.
        /// </summary>
        protected virtual bool HandleScopeAndFilter(ScenarioSyncContext scenarioSyncContext, out IBelroDorTask createdTask)
        {
            if (!ScenarioSyncServices.IsInScope(scenarioSyncContext))
            {
                createdTask = OutOfScopeScenarioTask(scenarioSyncContext);
                return true;
            }

            // A false result from IsFiltered means the scenario did not pass the filter and
            // becomes a skipped task.
            if (!ScenarioSyncServices.IsFiltered(scenarioSyncContext))
            {
                int? testCaseId = null;

                // Passing the linked id lets the skipped task keep that test case in the static
                // suite. Unlinked scenarios pass null.
                if (ShouldSyncExistingItems(scenarioSyncContext, out var testCaseIdInt, out _))
                    testCaseId = testCaseIdInt;

                createdTask = SkippedScenarioTask(scenarioSyncContext, testCaseId);
                return true;
            }

            createdTask = null;

            return false;
        }

        protected virtual bool ShouldSyncExistingItems(ScenarioSyncContext scenarioSyncContext, out int testCaseId, out string tagPrefix)
        {
            return ScenarioSyncServices.IsLinked(scenarioSyncContext, out testCaseId, out tagPrefix);
        }

        protected virtual IBelroDorTask OutOfScopeScenarioTask(ScenarioSyncContext scenarioSyncContext)
        {
            return _container.CreateWithResolvedArgs<OutOfScopeScenarioTask>(scenarioSyncContext);
        }

        protected virtual IBelroDorTask SkippedScenarioTask(ScenarioSyncContext scenarioSyncContext, int? testCaseId = null)
        {
            return _container.CreateWithResolvedArgs<SkippedScenarioTask>(scenarioSyncContext, testCaseId);
        }
    }
}
