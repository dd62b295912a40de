/*
 * Chooses the task for one local scenario in pull mode. Scope and filter checks run first and may
 * already return a skip task. A scenario that is linked to an existing test case gets a
 * ChangeScenarioTask. A scenario without a link is skipped with the reason "new scenario".
 */
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class PullTaskFactory : LocalTestCaseTaskFactoryBase
    {
        public PullTaskFactory(TagServices tagServices, IObjectContainer container)
            : base(tagServices, container, "Synchronizing")
        {
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext)
        {
            if (HandleScopeAndFilter(testCaseSyncContext, out var skipTask))
            {
                return skipTask;
            }

            if (ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out var tagPrefix))
            {
                return ChangeScenarioTask(testCaseSyncContext, testCaseId, tagPrefix);
            }

            return SkippedScenarioTask(testCaseSyncContext, "new scenario");
        }

        protected override bool HandleScopeAndFilter(TestCaseSyncContext testCaseSyncContext, out IBelroDorTask createdTask)
        {
            if (base.HandleScopeAndFilter(testCaseSyncContext, out createdTask))
            {
                return true;
            }

            // When changing existing scenarios is disabled, linked scenarios are skipped as
            // create-only mode with their id, so the skip task keeps their remote test case from
            // being removed.
            if (!testCaseSyncContext.Settings.Configuration.Synchronization.Pull.EnableChangingExistingScenarios &&
                ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out _))
            {
                createdTask = SkippedScenarioTask(testCaseSyncContext, "create-only mode", testCaseId);
                return true;
            }

            // Reaching here means no skip applies and the caller picks the real task.
            createdTask = null;
            return false;
        }

        private IBelroDorTask ChangeScenarioTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            // Built through the container with the context, id and tag prefix as the given
            // arguments.
            return _container.CreateWithResolvedArgs<ChangeScenarioTask>(testCaseSyncContext, testCaseId, tagPrefix);
        }
    }
}
