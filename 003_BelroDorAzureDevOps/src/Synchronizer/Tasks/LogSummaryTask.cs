/*
 * Tells the user where the log file was saved when one is configured; with no log file the task
 * completes silently. ShouldHaveLogSummary is public and static, so the same check can be made
 * without an instance.
 */
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(level: 0, OnDemandResolved = true)]
    public class LogSummaryTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            if (ShouldHaveLogSummary(context))
                context.Tracer.TraceTaskMessage(this, "Log file saved to '" + context.Settings.Configuration.ToolSettings.LogFile + "'", TraceHighlight.Info);
            return TaskResult.Completed;
        }

        public static bool ShouldHaveLogSummary(SynchronizationContext context)
        {
            return context.Settings.Configuration.ToolSettings.LogFile != null;
        }
    }
}
