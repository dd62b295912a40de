/*
 * Creates synchronization tasks for a local test case or requirement from its sync context.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public interface ILocalTestCaseTaskFactory
    {
        string ProcessMethodLabel { get; }
        IBelroDorTask CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext artifactSyncContext);

        /// <summary>
        /// The requirement variant also gets a callback to queue a task for after synchronization.
        /// </summary>
        IBelroDorTask CreateLocalRequirementSynchronizationTask(ArtifactSyncContext artifactSyncContext, System.Action<IBelroDorTask> queuePostSyncTask);
    }
}
