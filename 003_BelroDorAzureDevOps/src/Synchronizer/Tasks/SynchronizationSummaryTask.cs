/*
 * Prints the closing summary of a run from the counters in SummaryAggregator. A run that ended in
 * error prints only a failure line, with no tracking event. Otherwise the task tracks the counts,
 * prints the duration and the counts line, then lists the collected warnings.
 */
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.Initialize)]
    public class SynchronizationSummaryTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            // Relies on enum order: every ExecuteResult from ErrorBegin upward counts as an error.
            if (context.ExecuteResult >= ExecuteResult.ErrorBegin)
            {
                context.Tracer.TraceTaskStartMessage(this, "Synchronization failed.", TraceHighlight.Error);
                return TaskResult.Completed;
            }

            EventTracker.TrackSync(context.SummaryAggregator.ProcessedScenarios, context.SummaryAggregator.SynchronizedTests);

            // For example, 12.34 s prints as "12.3s".
            context.Tracer.TraceTaskStartMessage(this, $"Synchronization completed in {context.Tracer.TotalDuration.TotalSeconds:0.0}s");

            // The first matching condition wins, so a run with one synchronized scenario and one
            // warning is highlighted as Success.
            var highlight = context.SummaryAggregator.HasErrors ? TraceHighlight.Error :
                context.SummaryAggregator.HasSynchronized ? TraceHighlight.Success :
                context.SummaryAggregator.HasWarnings ? TraceHighlight.Warning :
                context.SummaryAggregator.HasSkipped ? TraceHighlight.Skipped :
                TraceHighlight.Normal;

            context.Tracer.TraceTaskDoneMessage(this, $"{context.SummaryAggregator.ProcessedScenarios} scenarios processed, " +
                                                $"{context.SummaryAggregator.SynchronizedScenarios} synchronized ({context.SummaryAggregator.SynchronizedTests} tests), " +
                                                $"{context.SummaryAggregator.FailedScenarios} failed, {context.SummaryAggregator.SkippedScenarios} skipped", highlight);

            // Warnings collected during the run are listed after the counts line.
            context.Tracer.TraceWarnings(this, context.SummaryAggregator.WarningMessages);

            return TaskResult.Completed;
        }
    }
}
