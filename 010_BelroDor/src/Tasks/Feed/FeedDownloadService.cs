/*
 * Downloads a text feed over HTTP and returns its body as a string. It picks the development or
 * production address from AppEnvironment.IsDevMode and logs the chosen address through the
 * injected tracer before sending the request.
 */
using System.Net.Http;
using System.Threading.Tasks;
using BelroDor.Tracing;

namespace BelroDor.Tasks.Feed
{
#pragma warning disable MA0048

    public class FeedDownloadService : IFeedDownloadService
    {
        private readonly IBelroDorTracer _tracer;

        private const string FeedUrlProd = "https://content.example/belrodor/belrodor-feed.txt";
        private const string FeedUrlDev = "https://content.example/belrodor/belrodor-feed-dev.txt";

        public FeedDownloadService(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        public async Task<string> DownloadFeedAsync()
        {
            var feedUrl = AppEnvironment.IsDevMode ? FeedUrlDev : FeedUrlProd;

            _tracer.LogDiag("Feed", $"Downloading feed from {feedUrl}");

            // A new HttpClient is created and disposed on each call. A non-success response makes
            // GetStringAsync throw, and the exception reaches the caller.
            using (var client = new HttpClient())
            {
                return await client.GetStringAsync(feedUrl);
            }
        }
    }
}
