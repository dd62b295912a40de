namespace BelroDor.Tasks.Feed.Model
{
    /// <summary>
    /// The form in which the feed is stored on disk: the downloaded payload plus when it arrived.
    /// </summary>
    public class FeedEnvelope
    {
        /// <summary>
        /// When the encrypted JSON data was returned from the service endpoint.
        /// Used to refresh the feed when needed.
        /// </summary>
        public DateTime DownloadedAt { get; set; }

        public string Data { get; set; }

        /// <summary>
        /// Assumes DownloadedAt is UTC, as set when downloading.
        /// </summary>
        public TimeSpan Age => DateTime.UtcNow - DownloadedAt;

    }
}
