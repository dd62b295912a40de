/*
 * Prints the final synchronization summary. A run whose result is FailedAndContinue or worse gets
 * a single failure line. Otherwise it tracks the sync counts, then prints the duration, a
 * per-outcome count line with a highlight, and an extra note when every processed scenario was
 * already up to date.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(0, RunForFailedAndQuit = true)]
    public class SynchronizationSummaryTask : SummaryTaskBase
    {
        protected override void ReportSummary(SynchronizationContext context)
        {
            if (context.ExecuteResult >= TaskResult.FailedAndContinue)
            {
                context.Tracer.TraceTaskStartMessage(this, $"Synchronization failed.", TraceHighlight.Failure);
            }
            else
            {
                var summaryAggregator = context.SummaryAggregator;
                EventTracker.TrackSync(summaryAggregator.ProcessedScenarios, summaryAggregator.SynchronizedTests);

                context.Tracer.TraceTaskStartMessage(this, $"Synchronization completed in {context.Tracer.AsBelroDorTracer().TotalDuration.TotalSeconds:0.0}s", TraceHighlight.Normal);

                // The first matching case wins, from errors to synchronized to warnings to
                // skipped. A run with both errors and synchronized scenarios is therefore shown as
                // a failure.
                var highlight = summaryAggregator.HasErrors ? TraceHighlight.Failure : 
                    summaryAggregator.HasSynchronized ? TraceHighlight.Success: 
                    summaryAggregator.HasWarnings ? TraceHighlight.Warning: 
                    summaryAggregator.HasSkipped ? TraceHighlight.Skipped : 
                    TraceHighlight.Normal;
                
                context.Tracer.TraceTaskDoneMessage(this, 
                    $"{summaryAggregator.ProcessedScenarios} scenarios processed: {summaryAggregator.ActionMadeOnScenarios} synchronized{GetActionList(summaryAggregator.ScenariosByAction)}, {summaryAggregator.UpToDateScenarios} up-to-date, {summaryAggregator.FailedScenarios} failed, {summaryAggregator.SkippedScenarios} skipped", highlight);

                // For example, 0 synchronized, 0 failed, 5 up-to-date and no warnings adds the
                // note. Skipped scenarios do not prevent it.
                if (summaryAggregator.ActionMadeOnScenarios + summaryAggregator.FailedScenarios == 0 && summaryAggregator.UpToDateScenarios > 0 && !summaryAggregator.HasWarnings)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "All scenarios were up-to-date!", TraceHighlight.Skipped);
                }
            }
        }

        /// <summary>
        /// Each entry is printed as its action name in lower case, a colon and its count, and the
        /// list is wrapped as " (...)". An empty dictionary yields "", so the summary reads "0
        /// synchronized, ...".
        /// </summary>
        private string GetActionList(Dictionary<ScenarioAction, int> scenariosByAction)
        {
            if (!scenariosByAction.Any())
            {
                return "";
            }

            var items = string.Join(", ", scenariosByAction.Select(sba => $"{sba.Key.ToString().ToLowerInvariant()}: {sba.Value}"));
            return " (" + items + ")";
        }
    }
}
