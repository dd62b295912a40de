/*
 * Reports how a publish-test-results run ended, reading from the execution context and the shared
 * publish context. On an error result it traces a failure and returns early. Otherwise it sends
 * anonymised tracking and telemetry about the test framework, the matcher and the result file
 * format. It then traces the total duration and the scenario counts from the summary aggregator,
 * highlighted by the most severe state found.
 */
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.EventTracking;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTaskAttribute((int)PublishTestResultsTaskId.PublishSummary, RunForFailedAndQuit = true)]
    public class PublishSummaryTask : SummaryTaskBase
    {
        /// <summary>
        /// Shared with the matching tasks; LocalTestRun and TestRunnerResultMatcher are read from
        /// it.
        /// </summary>
        private readonly PublishTestResultContext _publishTestResultContext;

        public PublishSummaryTask(PublishTestResultContext publishTestResultContext)
        {
            _publishTestResultContext = publishTestResultContext;
        }
            
        protected override void ReportSummary(SynchronizationContext context)
        {
            // Relies on the ExecuteResult ordering: QuitedWithError and every later value count as
            // failure, and no tracking is sent for them.
            if (context.ExecuteResult >= ExecuteResult.QuitedWithError)
            {
                context.Tracer.TraceTaskStartMessage(this, "Publishing test results failed.", TraceHighlight.Error);
                return;
            }

            // track anonymized summary info about the last execution
            EventTracker.TrackPublish(context.SummaryAggregator.SuccessfulScenarios, 
                _publishTestResultContext.LocalTestRun.TestFrameworkIdentifier, 
                _publishTestResultContext.TestRunnerResultMatcher.ServiceDescription);
            TelemetryServiceEvents.TrackPublishDetails(TelemetryService.Instance,
                _publishTestResultContext.LocalTestRun.TestFrameworkIdentifier,
                _publishTestResultContext.TestRunnerResultMatcher.ServiceDescription,
                context.Settings.Configuration.PublishTestResults.TestResult.FileFormat,
                _publishTestResultContext.LocalTestRun.GetTestResultCount());

            // execute result
            context.Tracer.TraceTaskStartMessage(this, $"Publishing test results completed in {context.Tracer.AsBelroDorTracer().TotalDuration.TotalSeconds:0.0}s");

            // Errors take precedence over synchronized results, then warnings, then skips; a run
            // with one error and many published scenarios is still shown as an error.
            var traceOptions = context.SummaryAggregator.HasErrors ? TraceHighlight.Error :
                context.SummaryAggregator.HasSynchronized ? TraceHighlight.Highlight :
                context.SummaryAggregator.HasWarnings ? TraceHighlight.Warning :
                context.SummaryAggregator.HasSkipped ? TraceHighlight.SemiHighlight :
                TraceHighlight.Normal;

            context.Tracer.TraceTaskDoneMessage(this,
                $"{context.SummaryAggregator.ProcessedScenarios} scenarios processed, {context.SummaryAggregator.SuccessfulScenarios} published ({context.SummaryAggregator.SynchronizedTests} tests), {context.SummaryAggregator.FailedScenarios} failed, {context.SummaryAggregator.SkippedScenarios} skipped", traceOptions);
        }
    }
}
