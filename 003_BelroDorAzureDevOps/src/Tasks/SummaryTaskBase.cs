/*
 * Shared flow for summary tasks. It stops the summary timer and sends telemetry only when the run
 * result is below FailedAndContinue. Next it calls the subclass's ReportSummary, then traces the
 * collected warnings and returns Completed.
 */
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    public abstract class SummaryTaskBase : BelroDorTaskBase
    {
        protected abstract void ReportSummary(SynchronizationContext context);

        public override TaskResult Perform(SynchronizationContext context)
        {
            // The timer is stopped first, so the time spent reporting is not included.
            context.SummaryAggregator.StopTimer();

            // This relies on the order of the TaskResult values: only results ranked below
            // FailedAndContinue count as successful runs for telemetry.
            if (context.ExecuteResult < TaskResult.FailedAndContinue)
            {
                TelemetryServiceEvents.TrackLicenseCommand(TelemetryService.Instance, context.SummaryAggregator);
                TelemetryServiceEvents.TrackCommandSummary(TelemetryService.Instance, context.SummaryAggregator);
            }

            ReportSummary(context);

            return Complete(context);
        }
        
        protected void TraceWarnings(SynchronizationContext context)
        {
            context.Tracer.AsBelroDorTracer().TraceWarnings(this, context.SummaryAggregator.WarningMessages);
        }

        /// <summary>
        /// Warnings are always traced last, after the subclass has printed its summary.
        /// </summary>
        protected TaskResult Complete(SynchronizationContext context)
        {
            TraceWarnings(context);
            return TaskResult.Completed;
        }
    }
}
