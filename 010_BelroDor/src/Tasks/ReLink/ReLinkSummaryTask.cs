/*
 * Reports the outcome of a re-link run. It stops early on a stopping error, or when no scenario
 * was re-linked, and traces each of those as an error. Otherwise it traces the duration and the
 * scenario counts under a highlight picked by priority. Outside dry-run, when something was
 * synchronized, it adds a reminder to review the changes and push.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Configuration;

namespace BelroDor.Tasks.ReLink
{
    [BelroDorTask(SERVICETASK_SUMMARY, RunForFailedAndQuit = true)]
    public class ReLinkSummaryTask : SummaryTaskBase
    {
        protected override void ReportSummary(CommandContext context)
        {
            if (context.ExecuteResult.IsStoppingError())
            {
                context.Tracer.TraceTaskStartMessage(this, "Re-linking scenarios failed.", TraceHighlight.Error, true);
                return;
            }

            // Zero successes is reported as a failure even when nothing errored, because nothing
            // was re-linked. The message still gives the analyzed, failed and skipped counts.
            if (context.SummaryAggregator.SucceededLocalTestCases == 0)
            {
                context.Tracer.TraceTaskStartMessage(this, 
                    $"Re-linking scenarios failed. No scenarios were re-linked ({context.SummaryAggregator.AnalyzedLocalTestCases} scenarios analyzed, {context.SummaryAggregator.FailedLocalTestCases} failed, {context.SummaryAggregator.SkippedLocalTestCases} skipped). Please check if the selected Clone Operation really cloned these Test Cases.", TraceHighlight.Error);
                return;
            }

            context.Tracer.TraceTaskStartMessage(this,
                $"Re-linking scenarios completed in {context.SummaryAggregator.TotalDuration.TotalSeconds:0.0}s");

            // The highlight follows a fixed priority: errors, then synchronized changes, then
            // warnings, then skips. For example, a run with both errors and changes shows as
            // Error.
            TraceHighlight summaryHighlight =
                context.SummaryAggregator.HasErrors ? TraceHighlight.Error :
                context.SummaryAggregator.HasSynchronized ? TraceHighlight.Changed :
                context.SummaryAggregator.HasWarnings ? TraceHighlight.Warning :
                context.SummaryAggregator.HasSkipped ? TraceHighlight.NotChanged :
                TraceHighlight.Normal;
            context.Tracer.TraceTaskDoneMessage(this,
                $"{context.SummaryAggregator.AnalyzedLocalTestCases} scenarios analyzed, {context.SummaryAggregator.SucceededLocalTestCases} re-linked, {context.SummaryAggregator.FailedLocalTestCases} failed, {context.SummaryAggregator.SkippedLocalTestCases} skipped", summaryHighlight, true);
            
            // The push reminder appears only for a non-dry run that synchronized something; dry
            // runs and unchanged runs skip it.
            if (!context.Settings.IsDryRun && context.SummaryAggregator.HasSynchronized)
            {
                context.Tracer.TraceTaskDoneMessage(this, 
                    "The local repository files have been updated successfully, but to complete the " +
                    "process you should review the changes and perform an additional BelroDor push command " +
                    "to initialize the change tracking for the cloned Test Cases.",
                    TraceHighlight.Important);
            }
        }
    }
}
