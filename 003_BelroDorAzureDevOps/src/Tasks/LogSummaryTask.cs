/*
 * Traces the path of the configured log file, and does nothing when no log file is set. Its
 * attribute sets RunForFailedAndQuit and OnDemandResolved. The task always returns Completed.
 */
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    [BelroDorTask(0, OnDemandResolved = true, RunForFailedAndQuit = true)]
    public class LogSummaryTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            if (ShouldHaveLogSummary(context))
            {
                context.Tracer.TraceTaskMessage(this, "Log file saved to '" + context.Settings.Configuration.ToolSettings.LogFile + "'", TraceHighlight.Info);
            }

            return TaskResult.Completed;
        }

        public static bool ShouldHaveLogSummary(SynchronizationContext context)
        {
            // Only null disables the message. An empty string would still be reported as a log
            // file path.
            return context.Settings.Configuration.ToolSettings.LogFile != null;
        }
    }
}
