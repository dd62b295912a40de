/*
 * A sync task for an artifact that is deliberately left unsynchronized. Initialize traces a
 * 'skipped' line with the reason unless Silent is set, keeps any known remote item in scope, and
 * returns false. Synchronize throws, so this task depends on that false return to avoid
 * synchronization.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class SkippedLocalArtifactTask : ArtifactSyncTaskBase
    {
        string _reason;

        protected readonly ManagedWorkItemIdentifier Id;

        public SkippedLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string _reason, ILocalTestCaseTaskFactory localTestCaseTaskFactory) 
            : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Skipped)
        {
            this._reason = _reason;
            Id = id;
        }

        /// <summary>
        /// When true, the skip is not traced, but the remote item is still kept in scope.
        /// </summary>
        public bool Silent { get; set; }

        protected override bool Initialize(CommandContext context)
        {
            if (!Silent)
                TraceStartMessage(context, LocalArtifact.Name, "skipped (" + _reason + ")");

            // A null id means there is no remote item to keep in scope.
            if (Id != null)
                context.RemoteScopeManager.DoNotRemoveTestCase(Id, ArtifactSyncContext);

            return false;
        }

        protected override void Synchronize(CommandContext context)
        {
            throw new NotSupportedException("Skipped task cannot be synchronized");
        }
    }
}
