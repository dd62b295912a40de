/*
 * Chooses the task for each local test case during a pull. It first runs the shared scope and
 * filter checks and a create-only check. A test case linked to a test case id then gets a
 * ChangeLocalTestCaseTask, and anything else is skipped as a "new scenario". As a result, this
 * factory never creates local test cases.
 */
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.WorkItemTracking;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class PullTaskFactory : LocalTestCaseTaskFactoryBase
    {
        public PullTaskFactory(TagServices tagServices, IObjectContainer container) : base(tagServices, container, "Synchronizing")
        {
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext artifactSyncContext)
        {
            if (HandleScopeAndFilter(artifactSyncContext, out IBelroDorTask task))
            {
                return task;
            }

            if (ShouldSyncExistingItems(artifactSyncContext, out ManagedWorkItemIdentifier id, out var tagPrefix))
            {
                // A link to any other kind of work item id also falls through to the "new
                // scenario" skip.
                if (id is TestCaseIdentifier testCaseId)
                {
                    return ChangeLocalTestCaseTask(artifactSyncContext, testCaseId, tagPrefix);
                }
            }

            return SkippedLocalArtifactTask(artifactSyncContext, "new scenario");
        }

        protected override bool HandleScopeAndFilter(ArtifactSyncContext artifactSyncContext, out IBelroDorTask createdTask)
        {
            if (base.HandleScopeAndFilter(artifactSyncContext, out createdTask))
            {
                return true;
            }

            // Create-only mode affects only linked artifacts, which are skipped with their id.
            // Unlinked artifacts pass this check and end up as the "new scenario" skip.
            if (artifactSyncContext.Settings.Configuration.Synchronization.Pull.EnableChangingExistingLocalTestCases == false && ShouldSyncExistingItems(artifactSyncContext, out ManagedWorkItemIdentifier id, out var tagPrefix))
            {
                createdTask = SkippedLocalArtifactTask(artifactSyncContext, "create-only mode", id);
                return true;
            }

            createdTask = null;
            return false;
        }

        private IBelroDorTask ChangeLocalTestCaseTask(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            return Container.CreateWithResolvedArgs<ChangeLocalTestCaseTask>(
                artifactSyncContext, 
                testCaseId,
                tagPrefix);
        }
    }
}
