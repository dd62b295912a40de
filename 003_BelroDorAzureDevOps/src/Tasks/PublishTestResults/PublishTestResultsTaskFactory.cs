/*
 * Decides which task handles each local test case during publishing. Scope and filter handling
 * gets the first say. A scenario linked to an existing test case then gets a matching task, and
 * any other scenario is skipped as a new scenario. Matching tasks are built through the object
 * container.
 */
using BoDi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    public class PublishTestResultsTaskFactory : LocalTestCaseTaskFactoryBase
    {
        private readonly SyncSettings _settings;

        public PublishTestResultsTaskFactory(IObjectContainer container, TagServices tagServices, SyncSettings settings)
            : base(tagServices, container, "Processing")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext)
        {
            // When HandleScopeAndFilter returns true, its task is used and no matching is
            // attempted.
            if (HandleScopeAndFilter(testCaseSyncContext, out var scopeTask))
                return scopeTask;
            
            // Only scenarios that already carry a test case id can be matched; otherwise there
            // would be no test case to publish a result against.
            if (ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out var tagPrefix))
            {
                return CreateMatchScenarioToTestResultTask(testCaseSyncContext, testCaseId, tagPrefix);
            }
            else
            {
                return SkippedScenarioTask(testCaseSyncContext, "new scenario");
            }
        }
        
        private IBelroDorTask CreateMatchScenarioToTestResultTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            // The three values are passed explicitly; the remaining constructor arguments of
            // MatchScenarioToTestResultTask are left to the container.
            return _container.CreateWithResolvedArgs<MatchScenarioToTestResultTask>(
                testCaseSyncContext,
                testCaseId,
                tagPrefix);
        }
    }
}
