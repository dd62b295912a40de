using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks
{
    /// <summary>
    /// BelroDor for Azure DevOps'un hatalı durumlar halinde bile çalışacak ve lisansla ilgili uyarıları verecek son task'i
    /// </summary>
    [BelroDorTask(0, RunForFailedAndQuit = true)]
    public class CheckLicenseSummaryTask : BelroDorTaskBase
    {
        /// <summary>
        /// Runs even after a fail-and-quit result, so expiry warnings still show when an earlier
        /// step stopped the run.
        /// </summary>
        public override TaskResult Perform(SynchronizationContext context)
        {
            // CheckLicenseTask sadece context.License != null ve dogru calisacagi icin orda yapmiyoruz
            PrintSummaryExpirationMessage(this, context);

            return TaskResult.Completed;
        }

        public static void PrintSummaryExpirationMessage(IBelroDorTask task, SynchronizationContext context)
        {
            // No license was accepted, or the run is in free mode; free mode has no expiry to
            // report.
            if (context.License == null || context.License.LicenseType <= Licensing.LicenseType.Test)
                return;

            int remainingDays = context.License.RemainingDays;
            // Negative days mean past the expiration date, e.g. -3 means expired three days ago.
            if (remainingDays < 0)
            {
                context.Tracer.TraceTaskDoneMessage(task, $"Your license has expired. Please contact licensing@vendor.example.", TraceHighlight.Error);
            }
            else if (remainingDays < 10)
            {
                context.Tracer.TraceTaskDoneMessage(task, $"Warning: Your license is expiring in {remainingDays} days. Please contact licensing@vendor.example.", TraceHighlight.Warning);
            }
        }
    }
}
