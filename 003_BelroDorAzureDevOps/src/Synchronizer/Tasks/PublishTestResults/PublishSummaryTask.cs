/*
 * Prints the closing summary of a publish run. When the run has already failed, it only traces an
 * error. Otherwise it reports a tracking event with the processed scenario count, adapter type and
 * test runner. It then traces the duration, the per-category counts with a highlight derived from
 * the aggregator, and the collected warnings.
 */
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(level: 0)]
    public class PublishSummaryTask : BelroDorTaskBase
    {
        private readonly PublishTestResultContext _publishTestResultContext;

        public PublishSummaryTask(PublishTestResultContext publishTestResultContext)
        {
            _publishTestResultContext = publishTestResultContext;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // Any ExecuteResult at or above FailedAndContinue counts as failure, yet the task
            // itself still returns Completed.
            if (context.ExecuteResult >= TaskResult.FailedAndContinue)
            {
                context.Tracer.TraceTaskStartMessage(this, "Publishing test results failed.", TraceHighlight.Error);
                return TaskResult.Completed;
            }

            // The adapter type is the first non-null AdapterTypeName among the local test
            // definitions, or null if there is none.
            EventTracker.TrackPublish(
                context.SummaryAggregator.ProcessedScenarios, 
                _publishTestResultContext.LocalTestRun.TestDefinitions.Select(td => td.AdapterTypeName).FirstOrDefault(a => a != null), 
                _publishTestResultContext.TestRunner);

            context.Tracer.TraceTaskStartMessage(this, $"Publishing test results completed in {context.Tracer.TotalDuration.TotalSeconds:0.0}s", TraceHighlight.Normal);

            // Priority runs from errors, to synchronized, to warnings, to skipped. A run with one
            // error and five published scenarios is highlighted as Error.
            var taskHighlight = context.SummaryAggregator.HasErrors ? TraceHighlight.Error
                : context.SummaryAggregator.HasSynchronized ? TraceHighlight.Success
                : context.SummaryAggregator.HasWarnings ? TraceHighlight.Warning
                : context.SummaryAggregator.HasSkipped ? TraceHighlight.Skipped
                : TraceHighlight.NotSet;

            context.Tracer.TraceTaskDoneMessage(this, 
                $"{context.SummaryAggregator.ProcessedScenarios} scenarios processed, {context.SummaryAggregator.SynchronizedScenarios} published ({context.SummaryAggregator.SynchronizedTests} tests), {context.SummaryAggregator.FailedScenarios} failed, {context.SummaryAggregator.SkippedScenarios} skipped", 
                taskHighlight);

            context.Tracer.TraceWarnings(this, context.SummaryAggregator.WarningMessages);

            return TaskResult.Completed;
        }

    }
}
