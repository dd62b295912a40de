/*
 * Runs last, marked RunForFailedAndQuit, and prints the feed items chosen by FeedService. It reads
 * the cached feed through GetFeed, traces the telemetry data sorted by key, and asks
 * GetFeedItemsToDisplay for the items. It prints each one with a colour taken from its Type and
 * sends one telemetry event per printed item.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Feed.Model;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;

namespace BelroDor.Tasks.Feed
{
    [BelroDorTask(BelroDorTaskBase.TaskOrder.Last, RunForFailedAndQuit = true)]
    public class ReportFeedTask : BelroDorTaskBase
    {
        private readonly FeedService _feedService;

        public ReportFeedTask(FeedService feedService)
        {
            _feedService = feedService;
        }

        public override TaskResult Perform(CommandContext context)
        {

            BelroDorFeed feed = _feedService.GetFeed();
            if (feed == null)
            {
                context.Tracer.LogVerbose($"BelroDor Feed is not available.");
                return TaskResult.Completed;
            }

            context.Tracer.LogDiag("Feed", $"Reporting feed published at {feed.PublishedAt:d}...");

            if (TelemetryContext.TelemetryData != null)
            {
                foreach (KeyValuePair<string, string> tdPair in TelemetryContext.TelemetryData.OrderBy(td => td.Key))
                {
                    context.Tracer.LogDiag("Feed", $"Telemetry: {tdPair.Key}={tdPair.Value}");
                }
            }

            FeedItem[] itemsToReport = _feedService.GetFeedItemsToDisplay(feed);
            if (itemsToReport == null || itemsToReport.Length == 0)
            {
                context.Tracer.LogDiag("Feed", "No feed item to display.");
                return TaskResult.Completed;
            }

            // One item is printed inline on the task's start line after "BelroDor Feed: "; several
            // items get a header start line and one done line each, every message ending in its id
            // in parentheses, e.g. "Update ready (upd-1)".
            bool singleFeedItem = itemsToReport.Length == 1;
            context.Tracer.TraceTaskStartMessage(this, singleFeedItem ? "" : "BelroDor Feed:");

            foreach (FeedItem fi in itemsToReport)
            {
                // Reports the item id with the feed's age in days.
                TelemetryServiceEvents.TrackFeedItemDisplayed(TelemetryService.Instance, fi.Id, feed.Age.TotalDays);

                string message = fi.Message + $" ({fi.Id})";

                if (singleFeedItem)
                {
                    context.Tracer.TraceTaskStartMessage(this, $"BelroDor Feed: " + message, GetTraceHighlight(fi.Type));
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, message, GetTraceHighlight(fi.Type));
                }
            }

            return TaskResult.Completed;

            // Exact, case-sensitive match: Info blue, Warning yellow, Hint green, and any other
            // type, including "warning", cyan.
            TraceHighlight GetTraceHighlight(string feedItemSeverity) => feedItemSeverity switch
            {
                "Info" => TraceHighlight.Blue,
                "Warning" => TraceHighlight.Yellow,
                "Hint" => TraceHighlight.Green,
                _ => TraceHighlight.Cyan
            };
        }
    }
}
