/*
 * Chooses the push task for a local scenario or requirement. After the scope and filter checks, a
 * scenario linked to an existing test case gets an UpdateLocalTestCaseTask, and an unlinked one
 * gets a LinkLocalTestCaseTask. Requirements run in two phases: an analysis or link task is
 * returned now, and an update task is handed to queuePostSyncTask to run later. A context flagged
 * ShouldLinkToBranch is always treated as unlinked, so it is linked again instead of updated.
 */
using BoDi;
using System;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalTestCaseProcessing;

public class PushTaskFactory : LocalTestCaseTaskFactoryBase
{
    /// <summary>
    /// Supplies the default branch and test case tag prefixes used when linking ordinary scenarios.
    /// </summary>
    private readonly SyncSettings _settings;

    public PushTaskFactory(IObjectContainer container, TagServices tagServices, SyncSettings settings)
        : base(tagServices, container, "Synchronizing")
    {
        _settings = settings;
    }

    public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext)
    {
        if (HandleScopeAndFilter(testCaseSyncContext, out var skipTask))
        {
            return skipTask;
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

        // With updating disabled, linked items are skipped as link-only mode; unlinked ones still
        // fall through and get linked.
        if (!testCaseSyncContext.Settings.Configuration.Synchronization.EnableUpdatingExistingTestCases && ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out _))
        {
            createdTask = SkippedScenarioTask(testCaseSyncContext, "link-only mode", testCaseId);
            return true;
        }

        createdTask = null;
        return false;
    }

    protected override bool ShouldSyncExistingItems(TestCaseSyncContext testCaseSyncContext, out TestCaseIdentifier testCaseId, out string tagPrefix)
    {
        // UpdateLocalTestCaseTask's branch-tag handler sets this flag before it throws a retry, so
        // reporting no existing link here sends the retried item down the link path.
        if (testCaseSyncContext.ShouldLinkToBranch)
        {
            testCaseId = null;
            tagPrefix = null;
            return false;
        }

        return base.ShouldSyncExistingItems(testCaseSyncContext, out testCaseId, out tagPrefix);
    }

    protected override IBelroDorTask FilteredLocalArtifactTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
    {
        // Filtered-out items that are already linked are still analyzed when requirement
        // synchronization is enabled, instead of taking the base filtered task.
        if (testCaseId != null && testCaseSyncContext.Settings.Configuration.Customizations.RequirementSynchronization.Enabled)
        {
            return AnalyzeLocalTestCaseTask(testCaseSyncContext, testCaseId, tagPrefix);
        }

        return base.FilteredLocalArtifactTask(testCaseSyncContext, testCaseId, tagPrefix);
    }
    private IBelroDorTask UpdateLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
    {
        return _container.CreateWithResolvedArgs<UpdateLocalTestCaseTask>(testCaseSyncContext, testCaseId, tagPrefix);
    }

    private IBelroDorTask PostUpdateLocalRequirementTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
    {
        return _container.CreateWithResolvedArgs<PostUpdateLocalRequirementTask>(testCaseSyncContext, testCaseId, tagPrefix);
    }

    private IBelroDorTask AnalyzeLocalRequirementTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
    {
        return _container.CreateWithResolvedArgs<AnalyzeLocalRequirementTask>(testCaseSyncContext, testCaseId, tagPrefix);
    }

    private IBelroDorTask AnalyzeLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
    {
        return _container.CreateWithResolvedArgs<AnalyzeLocalTestCaseTask>(testCaseSyncContext, testCaseId, tagPrefix);
    }

    /// <summary>
    /// onCreated is passed through to the link task; requirements use it to queue their post-update
    /// step once a new id and tag prefix exist.
    /// </summary>
    private IBelroDorTask LinkLocalTestCaseTask(TestCaseSyncContext testCaseSyncContext, Action<TestCaseIdentifier, string> onCreated = null)
    {
        // branch or tag prefix
        var branchTagPrefix = _settings.BranchTagPrefix ?? _settings.TestCaseTagPrefix;
        // Requirements take the prefix from their own sync settings, branch prefix first, then tag
        // prefix, replacing the test case default entirely.
        if (testCaseSyncContext.IsRequirement)
        {
            branchTagPrefix = testCaseSyncContext.RequirementSynchronization.BranchTagPrefix ?? testCaseSyncContext.RequirementSynchronization.TagPrefix;
        }

        return _container.CreateWithResolvedArgs<LinkLocalTestCaseTask>(branchTagPrefix, testCaseSyncContext, onCreated);
    }

    /// <summary>
    /// For a linked requirement, the update task is queued for after synchronization and only an
    /// analysis task is returned now. For a new requirement, the post-update task is queued from
    /// the link task's callback, with the id and tag prefix the link produced.
    /// </summary>
    public override IBelroDorTask CreateLocalRequirementSynchronizationTask(TestCaseSyncContext testCaseSyncContext, Action<IBelroDorTask> queuePostSyncTask)
    {
        if (HandleScopeAndFilter(testCaseSyncContext, out var skipTask))
        {
            return skipTask;
        }

        if (ShouldSyncExistingItems(testCaseSyncContext, out var testCaseId, out var tagPrefix))
        {
            queuePostSyncTask(UpdateLocalTestCaseTask(testCaseSyncContext, testCaseId, tagPrefix));
            return AnalyzeLocalRequirementTask(testCaseSyncContext, testCaseId, tagPrefix);
        }

        return LinkLocalTestCaseTask(testCaseSyncContext, (reqId, reqTagPrefix) => queuePostSyncTask(PostUpdateLocalRequirementTask(testCaseSyncContext, reqId, reqTagPrefix)));
    }
}
