/*
 * Re-checks the license already stored on the command context. It fails and quits when the feed
 * reports that license revoked, and otherwise reports expiry for paid licenses. An expired paid
 * license is traced as an error, but the task still returns Completed; fewer than 10 remaining
 * days gives only a warning.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Feed;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Tasks
{
    [BelroDorTask(0, RunForFailedAndQuit=true)]
    public class CheckLicenseSummaryTask : BelroDorTaskBase
    {
        private readonly FeedService _feedService;

        public CheckLicenseSummaryTask(FeedService feedService)
        {
            _feedService = feedService;
        }
        public override TaskResult Perform(CommandContext context)
        {
            // No license argument is passed, so the check falls back to context.License; a missing
            // or free license passes without querying the feed.
            if(!CheckLicenseTask.CheckLicenseRevoked(this, context, _feedService))
                return TaskResult.FailedAndQuit;
            PrintSummaryExpirationMessage(this, context);
            return TaskResult.Completed;
        }

        public static void PrintSummaryExpirationMessage(IBelroDorTask task, CommandContext context)
        {
            if (context.License == null ||
                context.License.LicenseType <= Licensing.LicenseType.Free)
            {
                return;
            }

            int remainingDays = context.License.RemainingDays;
            if (remainingDays < 0)
            {
                context.Tracer.TraceTaskDoneWithError(task, ErrorCode.LicenseExpired, $"Your license has expired. Please contact licensing@vendor.example.");
                return;
            }

            if (remainingDays < 10)
            {
                context.Tracer.TraceTaskDoneMessage(task, $"Warning: Your license is expiring in {remainingDays} days. Please contact licensing@vendor.example.", TraceHighlight.Warning);
            }
        }
    }
}
