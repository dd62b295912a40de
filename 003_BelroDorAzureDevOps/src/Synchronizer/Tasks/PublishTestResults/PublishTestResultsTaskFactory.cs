/*
 * Decides the task for each scenario when publishing results. Scenarios excluded by scope or
 * filter get the base class's skip task. Scenarios that carry an existing test case id get a
 * MatchScenarioToTestResultTask, and all others are skipped.
 */
using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    public class PublishTestResultsTaskFactory : ScenarioTaskFactoryBase
    {
        private readonly SyncSettings _settings;

        public PublishTestResultsTaskFactory(IObjectContainer container, ScenarioSyncServices scenarioSyncServices, SyncSettings settings) 
            : base(scenarioSyncServices, container, "Processing")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateScenarioSynchronizationTask(ScenarioSyncContext scenarioSyncContext)
        {
            if (HandleScopeAndFilter(scenarioSyncContext, out var skipTask))
                return skipTask;

            // ShouldSyncExistingItems supplies the test case id and tag prefix through out
            // parameters; these are then passed on to the matching task.
            if (ShouldSyncExistingItems(scenarioSyncContext, out var testCaseId, out var tagPrefix))
                return CreateMatchScenarioToTestResultTask(scenarioSyncContext, testCaseId, tagPrefix);

            return SkippedScenarioTask(scenarioSyncContext);
        }

        private IBelroDorTask CreateMatchScenarioToTestResultTask(ScenarioSyncContext scenarioSyncContext, int testCaseId, string tagPrefix)
        {
            // The three given values fill the task's scenario, test case id and tag prefix
            // parameters.
            return _container.CreateWithResolvedArgs<MatchScenarioToTestResultTask>(scenarioSyncContext, testCaseId, tagPrefix);
        }
    }
}
