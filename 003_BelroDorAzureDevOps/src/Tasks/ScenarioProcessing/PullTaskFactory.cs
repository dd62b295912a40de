/*
 * Picks the pull-side task for each local scenario. Scope and filter checks come first, including
 * the create-only check. A linked scenario then gets a ChangeScenarioTask, and an unlinked one is
 * skipped as a "new scenario".
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BoDi;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing;

public class PullTaskFactory : LocalTestCaseTaskFactoryBase
{
    public PullTaskFactory(TagServices tagServices, IObjectContainer container) : base(tagServices, container, "Synchronizing")
    {
    }

    public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext)
    {
        if (HandleScopeAndFilter(testCaseSyncContext, out IBelroDorTask createdTask))
            return createdTask;

        if (ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier testCaseId, out string tagPrefix))
        {
            return ChangeScenarioTask(testCaseSyncContext, testCaseId, tagPrefix);
        }

        return SkippedScenarioTask(testCaseSyncContext, "new scenario");
    }

    protected override bool HandleScopeAndFilter(TestCaseSyncContext testCaseSyncContext, out IBelroDorTask createdTask)
    {
        if (base.HandleScopeAndFilter(testCaseSyncContext, out createdTask))
            return true;

        // When changing existing scenarios is disabled, linked scenarios are skipped as
        // "create-only mode" with their id kept. Unlinked ones pass through and are later skipped
        // as new scenarios.
        if (!testCaseSyncContext.Settings.Configuration.Synchronization.Pull.EnableChangingExistingScenarios
            && ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier testCaseId, out string tagPrefix))
        {
            createdTask = SkippedScenarioTask(testCaseSyncContext, "create-only mode", testCaseId);
            return true;
        }

        createdTask = null;
        return false;
    }

    private IBelroDorTask ChangeScenarioTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
    {
        // The container resolves the constructor arguments of ChangeScenarioTask that are not
        // passed here.
        return _container.CreateWithResolvedArgs<ChangeScenarioTask>(testCaseSyncContext, testCaseId, tagPrefix);
    }
}
