/*
 * Finalizes a local requirement against its work item by asking the push synchronizer to update
 * the local artifact. Unlike ArtifactSyncTaskBase, it has no initialize step, no retry and no
 * skipped or synchronized counters. A dry-run identifier ends the task at once as completed. A
 * BelroDorException is traced and registered as a processing failure.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.WorkItemTracking;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    [BelroDorTask(4)]
    public class PostUpdateLocalRequirementTask : BelroDorTaskBase
    {
        private ArtifactSyncContext _artifactSyncContext;
        private readonly ManagedWorkItemIdentifier _workItemIdentifier;
        private readonly string _tagPrefix;
        private readonly PushSynchronizer _synchronizer;

        /// <summary>
        /// Converted from the context's local artifact on every access.
        /// </summary>
        protected BelroDor.Parsing.ILocalRequirement LocalRequirement => _artifactSyncContext.LocalArtifact.AsLocalRequirement();

        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                // For a dry-run identifier the synchronizer is never called, and the task still
                // reports Completed.
                if (_workItemIdentifier.IsDryRun)
                {
                    context.Tracer.TraceTaskStartMessage(this, $"{((BelroDor.Parsing.ILocalArtifact)LocalRequirement).Name} => #{_workItemIdentifier} (finalization)");
                    context.Tracer.TraceTaskDoneMessage(this, $"Skipped because dry-run mode is enabled.", TraceHighlight.Warning);
                    return TaskResult.Completed;
                }

                // A true result is traced as "Links updated"; false is logged only at verbose
                // level.
                bool changed = _synchronizer.UpdateLocalArtifact(_artifactSyncContext, _workItemIdentifier, null);
                if (changed)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"{_artifactSyncContext.TargetTerm.Capital} finalized: {((BelroDor.Parsing.ILocalArtifact)LocalRequirement).Name} (#{_workItemIdentifier}). Links updated.");
                }
                else
                {
                    context.Tracer.LogVerbose($"{_artifactSyncContext.TargetTerm.Capital} #{_workItemIdentifier} up-to-date.");
                }

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, $"Finalizing {_artifactSyncContext.TargetTerm} {((BelroDor.Parsing.ILocalArtifact)LocalRequirement).Name} (#{_workItemIdentifier}) failed.", ex);

                // Only the failure record is registered. The failed counter is not incremented
                // here, unlike in ArtifactSyncTaskBase.
                context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(
                    new TraceErrorItem(ex.Message, ex,
                        ex.GetErrorId(), _artifactSyncContext));

                return TaskResult.WorkItemSynchronizationError;
            }
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{((BelroDor.Parsing.ILocalArtifact)LocalRequirement).Name}', {_artifactSyncContext.TargetTerm}, {_workItemIdentifier}, '{_tagPrefix}')";
        }
    }
}
