/*
 * Runs at the BeforeFirst order and only calls FeedService.DownloadFeedWhenOutdated, which returns
 * at once and downloads in the background if needed, so the task always reports Completed.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.Feed
{
    [BelroDorTask(BelroDorTaskBase.TaskOrder.BeforeFirst)]
    public class InitializeFeedTask : BelroDorTaskBase
    {
        private readonly FeedService _feedService;

        public InitializeFeedTask(FeedService feedService)
        {
            _feedService = feedService;
        }

        public override TaskResult Perform(CommandContext context)
        {
            _feedService.DownloadFeedWhenOutdated();

            return TaskResult.Completed;
        }
    }
}
