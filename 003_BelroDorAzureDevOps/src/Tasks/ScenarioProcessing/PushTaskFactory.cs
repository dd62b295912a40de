/*
 * Chooses the task that handles one scenario in a push run. A scenario is checked first against
 * the base scope and filter rules and then against link-only mode; if neither skips it, a scenario
 * with an existing test case gets an UpdateLocalTestCaseTask and any other gets a
 * LinkLocalTestCaseTask. Both are built by the object container, which supplies the constructor
 * arguments not passed here. ShouldSyncExistingItems is overridden so that a context flagged
 * ShouldLinkToBranch is treated as having no existing test case, which sends it to linking.
 */
using BoDi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    public class PushTaskFactory : LocalTestCaseTaskFactoryBase
    {
        private readonly SyncSettings _settings;

        public PushTaskFactory(IObjectContainer container, TagServices tagServices, SyncSettings settings)
            : base(tagServices, container, "Synchronizing")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext)
        {
            // Skip checks run before the update-or-link decision, so a skipped scenario never
            // reaches either task.
            if (HandleScopeAndFilter(testCaseSyncContext, out var skippedTestCaseTask))
            {
                return skippedTestCaseTask;
            }

            if (ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out var tagPrefix))
            {
                return UpdateLocalTestCaseTask(testCaseSyncContext, testCaseId, tagPrefix);
            }

            return LinkLocalTestCaseTask(testCaseSyncContext);
        }

        protected override bool HandleScopeAndFilter(TestCaseSyncContext testCaseSyncContext, out IBelroDorTask createdTask)
        {
            if (base.HandleScopeAndFilter(testCaseSyncContext, out createdTask))
            {
                return true;
            }

            // Link-only mode: with updating of existing test cases disabled, a scenario that
            // already has a test case is skipped, while one without a test case still goes on to
            // linking.
            if (!testCaseSyncContext.Settings.Configuration.Synchronization.EnableUpdatingExistingTestCases &&
                ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out var _))
            {
                createdTask = SkippedScenarioTask(testCaseSyncContext, "link-only mode", testCaseId);
                return true;
            }

            createdTask = null;
            return false;
        }

        protected override bool ShouldSyncExistingItems(TestCaseSyncContext testCaseSyncContext, out TestCaseIdentifier testCaseId, out string tagPrefix)
        {
            // A branch-link request overrides any existing test case. UpdateLocalTestCaseTask sets
            // this flag before asking for a retry, so the rebuilt task becomes a
            // LinkLocalTestCaseTask.
            if (testCaseSyncContext.ShouldLinkToBranch)
            {
                testCaseId = null;
                tagPrefix = null;
                return false;
            }

            return base.ShouldSyncExistingItems(testCaseSyncContext, out testCaseId, out tagPrefix);
        }

        private IBelroDorTask UpdateLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            return _container.CreateWithResolvedArgs<UpdateLocalTestCaseTask>(testCaseSyncContext, testCaseId, tagPrefix);
        }

        private IBelroDorTask LinkLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext)
        {
            // The branch tag prefix takes precedence; when it is null, the test case tag prefix is
            // passed instead.
            var configuredBranchPrefix = _settings.BranchTagPrefix ?? _settings.TestCaseTagPrefix;
            return _container.CreateWithResolvedArgs<LinkLocalTestCaseTask>(configuredBranchPrefix, testCaseSyncContext);
        }
    }
}
