/*
 * Task that analyzes a local requirement against work item _id. It traces a start message, then
 * asks the push synchronizer to analyze the artifact, passing true as the extra argument. Next it
 * registers the resulting links and reports Completed. A BelroDorException is traced and recorded
 * in the summary aggregator as a local test case processing failure. The exception is turned into
 * WorkItemSynchronizationError instead of propagating.
 */
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    [BelroDorTask(TracePriority.AnalyzeIndirectFeatures)]
    public class AnalyzeLocalRequirementTask : BelroDorTaskBase
    {
        private ArtifactSyncContext _artifactSyncContext;
        private ManagedWorkItemIdentifier _id;
        private string _reason;

        /// <summary>
        /// Re-evaluated on every access from the sync context's local artifact; it is used by the
        /// trace messages, the error text and ToString.
        /// </summary>
        protected ILocalRequirement LocalRequirement => _artifactSyncContext.LocalArtifact.AsLocalRequirement();

        private PushSynchronizer _synchronizer;

        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"{_artifactSyncContext.TargetTerm.Capital}: {LocalRequirement.Name} => #{_id}");

                _synchronizer.AnalyzeLocalArtifact(_artifactSyncContext, _id, out LinkData[] linkDatas, true);
                _synchronizer.RegisterLinks(_artifactSyncContext, linkDatas, _id);

                context.Tracer.TraceTaskDoneMessage(this, $"Analyzed. Queued for deferred processing.");
                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, $"Analyzing {_artifactSyncContext.TargetTerm} {LocalRequirement.Name} (#{_id}) failed.", ex);
                // The failure is registered with the exception's message and its error id obtained
                // with argument true, together with the sync context.
                context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(new TraceErrorItem(ex.Message, ex, ex.GetErrorId(true), _artifactSyncContext, null));
                return TaskResult.WorkItemSynchronizationError;
            }
        }

        public override string ToString()
        {
            // Renders the type name, requirement name, target term, id and reason, in that order.
            return $"{GetType().Name}('{LocalRequirement.Name}', {_artifactSyncContext.TargetTerm}, {_id}, '{_reason}')";
        }
    }
}
