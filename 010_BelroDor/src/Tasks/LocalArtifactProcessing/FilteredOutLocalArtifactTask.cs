/*
 * Behaves exactly like SkippedLocalArtifactTask but also carries the IExcludedScenarioTask marker,
 * so artifacts excluded by a filter can be told apart from ones skipped for other reasons.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.WorkItemTracking;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class FilteredOutLocalArtifactTask : SkippedLocalArtifactTask, IExcludedScenarioTask
    {
        public FilteredOutLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory) : base(artifactSyncContext, id, reason, localTestCaseTaskFactory)
        {
        }
    }
}
