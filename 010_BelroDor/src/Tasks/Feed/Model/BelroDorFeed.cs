/*
 * Deserialized feed content; the internal Age is set by FeedService from the envelope's download
 * time.
 */
#nullable disable

using Newtonsoft.Json;

namespace BelroDor.Tasks.Feed.Model
{
    public class BelroDorFeed
    {
        internal TimeSpan Age { get; set; }

        public DateTime PublishedAt { get; set; }

        public FeedItem[] Items { get; set; }

        public string[] RevokedLicenses { get; set; }
    }
}
