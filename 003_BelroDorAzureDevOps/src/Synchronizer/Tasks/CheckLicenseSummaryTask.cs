/*
 * Reports how close the current license is to expiring. Perform delegates to a static helper that
 * takes the reporting task as a parameter, and always returns Completed.
 */
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(0)]
    public class CheckLicenseSummaryTask : BelroDorTaskBase
    {
        public override TaskResult Perform(SynchronizationContext context)
        {
            PrintSummaryExpirationMessage(this, context);
            return TaskResult.Completed;
        }


        public static void PrintSummaryExpirationMessage(IBelroDorTask task, SynchronizationContext context)
        {
            // Nothing is printed without a license or when its type ranks below Trial. Example:
            // RemainingDays 3 gives a warning, -1 an error, and 10 or more prints nothing.
            if (context.License == null || context.License.LicenseType < LicenseType.Trial)
                return;

            var remainingDays = context.License.RemainingDays;
            if (remainingDays < 0)
                context.Tracer.TraceTaskDoneMessage(task, $"Your license has expired. Please contact support@licensing.example.",
                    TraceHighlight.Error);
            else if (remainingDays < 10)
                context.Tracer.TraceTaskDoneMessage(task, $"Warning: Your license is expiring in {remainingDays} days. Please contact support@licensing.example.",
                    TraceHighlight.Warning);
        }
    }
}
