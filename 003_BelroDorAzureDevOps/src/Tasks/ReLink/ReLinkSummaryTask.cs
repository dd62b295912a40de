/*
 * Prints the closing report of a re-link run, including after a run that ended with FailedAndQuit.
 * Failed runs and runs with zero successes get a single error line and are not tracked. Otherwise
 * the run is recorded with EventTracker, and the counts and warnings are traced. Outside a dry
 * run, a reminder to push follows when anything was re-linked.
 */
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(0, RunForFailedAndQuit = true)]
    public class ReLinkSummaryTask : SummaryTaskBase
    {
        protected override void ReportSummary(SynchronizationContext context)
        {
            // Relies on TaskResult ordering: FailedAndQuit and any value after it end the report
            // here.
            if (context.ExecuteResult >= TaskResult.FailedAndQuit)
            {
                context.Tracer.TraceTaskStartMessage(this, $"Re-linking scenarios failed.", TraceHighlight.Error);
                return;
            }

            // Zero re-linked scenarios counts as failure even when nothing errored, for example
            // when every scenario was skipped because no clone was found.
            if (context.SummaryAggregator.SuccessfulScenarios == 0)
            {
                context.Tracer.TraceTaskStartMessage(this,
                    $"Re-linking scenarios failed. No scenarios was re-linked ({context.SummaryAggregator.ProcessedScenarios} scenarios processed, {context.SummaryAggregator.FailedScenarios} failed, {context.SummaryAggregator.SkippedScenarios} skipped). Please check if the selected Clone Operation really cloned these Test Cases.", TraceHighlight.Error);
                return;
            }

            EventTracker.TrackReLink(context.SummaryAggregator.SuccessfulScenarios);

            context.Tracer.TraceTaskStartMessage(this, $"Re-linking scenarios completed in {context.Tracer.AsBelroDorTracer().TotalDuration.TotalSeconds:0.0}s");
            // Precedence is errors, then synchronized, then warnings, then skipped, so a run with
            // both errors and re-linked scenarios is highlighted as Error.
            var traceHighlight = context.SummaryAggregator.HasErrors
                ? TraceHighlight.Error
                : context.SummaryAggregator.HasSynchronized
                    ? TraceHighlight.Success
                    : context.SummaryAggregator.HasWarnings
                        ? TraceHighlight.Warning
                        : context.SummaryAggregator.HasSkipped
                            ? TraceHighlight.Skipped
                            : TraceHighlight.Normal;
            context.Tracer.TraceTaskDoneMessage(this, $"{context.SummaryAggregator.ProcessedScenarios} scenarios processed, {context.SummaryAggregator.SuccessfulScenarios} re-linked, {context.SummaryAggregator.FailedScenarios} failed, {context.SummaryAggregator.SkippedScenarios} skipped", traceHighlight);
            context.Tracer.AsBelroDorTracer().TraceWarnings(this, context.SummaryAggregator.WarningMessages);

            // The push reminder is left out in a dry run and when nothing was re-linked.
            if (!context.Settings.IsDryRun && context.SummaryAggregator.HasSynchronized)
                context.Tracer.TraceTaskDoneMessage(this, "The local repository files have been updated successfully, but to complete the process you should review the changes and perform an additional BelroDor push command to initialize the change tracking for the cloned Test Cases.", TraceHighlight.ProminentMessage);
        }
    }
}
