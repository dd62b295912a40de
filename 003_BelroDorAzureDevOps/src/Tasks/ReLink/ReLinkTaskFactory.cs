/*
 * Chooses the task for each local scenario in a re-link run. Scope and filter rules are applied
 * first. Scenarios already linked to a Test Case get a ReLinkLocalTestCaseTask, and unlinked ones
 * are skipped as a new scenario.
 */
using BoDi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Utils;


namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    public class ReLinkTaskFactory : LocalTestCaseTaskFactoryBase
    {
        private readonly SyncSettings _settings;

        public ReLinkTaskFactory(
            IObjectContainer container,
            TagServices tagServices,
            SyncSettings settings)
            : base(tagServices, container, "Re-linking")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext)
        {
            if (HandleScopeAndFilter(testCaseSyncContext, out var task))
                return task;

            // Supplies the linked Test Case ID and the tag prefix that the re-link task needs.
            if (ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out var tagPrefix))
            {
                return CreateReLinkLocalTestCaseTask(testCaseSyncContext, testCaseId, tagPrefix);
            }

            return SkippedScenarioTask(testCaseSyncContext, "new scenario");
        }

        private IBelroDorTask CreateReLinkLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            // The three given values fill the matching constructor parameters; the container
            // supplies the rest, such as ReLinkContext and TfsCloneManager.
            return _container.CreateWithResolvedArgs<ReLinkLocalTestCaseTask>(
                testCaseSyncContext,
                testCaseId,
                tagPrefix);
        }
    }

}
