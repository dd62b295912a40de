/*
 * Updates the already linked remote item of a local artifact through PushSynchronizer. When the
 * server reports that the item changed during the run, the update is removed from the summary,
 * traced, and a RetryLocalArtifactSynchronizationException is thrown. A separate check also throws
 * that exception when the context's synchronizer is dirty. Before throwing, it sets
 * ShouldLinkToBranch, so PushTaskFactory chooses linking instead of updating on the retry.
 */
using System;
using System.Collections.Generic;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class UpdateLocalArtifactTask : ArtifactSyncTaskBase
    {
        ManagedWorkItemIdentifier _id;
        string _tagPrefix;
        BelroDorTracer _tracer;

        protected readonly PushSynchronizer Synchronizer;

        public UpdateLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier _id, string _tagPrefix, PushSynchronizer synchronizer, BelroDorTracer _tracer, ILocalTestCaseTaskFactory localTestCaseTaskFactory) 
            : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Updated)
        {
            this._id = _id;
            this._tagPrefix = _tagPrefix;
            this._tracer = _tracer;
            Synchronizer = synchronizer;
        }

        protected override bool Initialize(CommandContext context)
        {
            // Always returns true, unlike SkippedLocalArtifactTask, which returns false.
            TraceStartMessage(context, LocalArtifact.Name, $"#{_id}");

            return true;
        }

        private bool UpdateLocalArtifact(CommandContext context, List<Action<ArtifactSyncContext>> onBeforeTestCaseSaveHandlers)
        {
            try
            {
                // The handlers list is passed straight to the synchronizer, together with the
                // stored id.
                return Synchronizer.UpdateLocalArtifact(ArtifactSyncContext, _id, onBeforeTestCaseSaveHandlers);
            }
            catch (ManagedWorkItemAlreadyUpdatedOnServerException ex)
            {
                // Removes the update already registered for this id from the summary before the
                // retry is requested.
                context.SummaryAggregator.UnRegisterTestCaseUpdate(_id);

                context.Tracer.TraceInformation($"Lock error: {ArtifactSyncContext.TargetTerm.Capital} #{_id} has been updated during the synchronization process. Retrying...");
                context.Tracer.LogVerbose("Remote lock error", ex);

                // The original exception is only logged verbosely. Callers see the retry exception
                // instead.
                throw new RetryLocalArtifactSynchronizationException();
            }
        }


        public override string ToString()
        {
            return $"{GetType().Name}('{LocalArtifact.Name}', {_id}, '{_tagPrefix}')";
        }

        void RetryLinkingIfBranchWasUpdated(ArtifactSyncContext scenarioSyncContext)
        {
            // Nothing happens unless the synchronizer reports changes.
            if (!scenarioSyncContext.Synchronizer.IsDirty)
                return;

            _tracer.LogVerbose("Branch-tag: " + ArtifactSyncContext.TargetTerm.Capital + " needs to be updated on trunk => retry linking it to the branch", null);
            // With this flag set, PushTaskFactory.ShouldSyncExistingItems returns false, so the
            // retried sync builds a link task.
            scenarioSyncContext.ShouldLinkToBranch = true;
            throw new RetryLocalArtifactSynchronizationException();
        }
    }
}
