using System.Threading.Tasks;

namespace BelroDor.Tasks.Feed
{
    /// <summary>
    /// Asynchronous; the caller awaits the feed text.
    /// </summary>
    public interface IFeedDownloadService
    {
        /// Downloads BelroDor feed
        /// <returns>Content of BelroDor feed as a string.</returns>
        Task<string> DownloadFeedAsync();
    }
}
