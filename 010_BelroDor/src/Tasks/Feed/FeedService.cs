/*
 * Keeps the feed available across runs: a download is wrapped in an envelope with its UTC time,
 * held in memory, written to a JSON file and parsed lazily into a BelroDorFeed.
 * DownloadFeedWhenOutdated checks the feed from GetFeed. When it is missing or at least four hours
 * old, it starts DownloadFeedInternal without waiting. That method saves the envelope and clears
 * _feedLoaded under _feedLock, so the next GetFeed parses the new data. The other public methods
 * filter items for display and check a license against the feed's revoked list.
 */
#nullable disable
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using BelroDor.Expressions;
using BelroDor.Integration.RestApiServices;
using BelroDor.IO;
using BelroDor.Tasks.Feed.Model;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using Path = BelroDor.IO.Path;

namespace BelroDor.Tasks.Feed
{
    public class FeedService
    {
        public static string FeedFilePath { get; internal set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelroDor",
            "belrodor-feed.json");
        private readonly TelemetryExpressionParser _telemetryExpressionParser = new();
        /// <summary>
        /// A feed 3.2 hours old is kept, and the log says 1 hour remains (0.8 formatted with F0).
        /// </summary>
        private const int FeedValidityHours = 4;
        private readonly IBelroDorTracer _tracer;
        private readonly IFileSystem _fileSystem;
        private readonly IFeedDownloadService _feedDownloadService;
        private readonly Random _random = new();
        private readonly object _feedLock = new();
        private bool _feedLoaded;
        private BelroDorFeed _feed;
        /// <summary>
        /// Last envelope JSON passed to SaveFeed; once set it is read instead of the file, so a
        /// fresh download is used even if the disk write failed.
        /// </summary>
        private string _localFeedJson;

        public FeedService(IBelroDorTracer tracer, IFileSystem fileSystem, IFeedDownloadService feedDownloadService)
        {
            _tracer = tracer;
            _fileSystem = fileSystem;
            _feedDownloadService = feedDownloadService;
        }

        public void DownloadFeedWhenOutdated()
        {
            BelroDorFeed existingFeed = GetFeed();

            // A missing or stale feed starts a download that is not awaited, so this call returns
            // at once.
            if (existingFeed != null && existingFeed.Age.TotalHours < FeedValidityHours)
            {
                // No need to download a new one yet!
                _tracer.LogDiag("Feed", $"Feed is still valid for {FeedValidityHours - existingFeed.Age.TotalHours:F0} hours.");
                return;
            }

            // We don't care about the task (we do not wait for it):
            Task.Run(async () => await DownloadFeedInternal(existingFeed));
        }

        /// <summary>
        /// Every exception is caught here, which matters because DownloadFeedWhenOutdated never
        /// observes the returned task.
        /// </summary>
        internal async Task DownloadFeedInternal(BelroDorFeed existingFeed)
        {
            var sw = new Stopwatch();
            sw.Start();
            try
            {
                // Download feed file
                string feedJson = await _feedDownloadService.DownloadFeedAsync();

                sw.Stop();

                // A blank download is dropped only when an older feed exists; with no feed it is
                // still saved, and GetFeedInternal then returns null for the blank Data.
                if (string.IsNullOrWhiteSpace(feedJson) && existingFeed != null)
                {
                    // Keep existing feed:
                    return;
                }

                string envelopeJson = JsonConvert.SerializeObject(new FeedEnvelope
                {
                    DownloadedAt = DateTime.UtcNow,
                    Data = feedJson
                }, RestApiConnection.GetDefaultJsonSerializerSettings(true));

                // SaveFeed and the flag reset happen together under the lock, so GetFeed cannot
                // mark the old feed as loaded after the new JSON is stored.
                lock (_feedLock)
                {
                    // Save feed for next run:
                    SaveFeed(envelopeJson);

                    TelemetryServiceEvents.TrackFeedDownloaded(TelemetryService.Instance, sw.Elapsed);

                    _tracer.LogDiag("Feed", $"Feed downloaded in {sw.Elapsed.TotalSeconds:F1}s.");

                    _feedLoaded = false;
                }
            }
            catch (Exception ex)
            {
                // HttpRequestException failures are only traced; any other exception is also
                // reported as an internal error.
                if (ex is not HttpRequestException)
                {
                    TelemetryServiceEvents.TrackInternalError(TelemetryService.Instance, ex);
                }

                _tracer.LogDiag("Feed", "Error downloading feed", ex);
            }
        }

        /// <summary>
        /// The memory copy is updated first, so a failed write still leaves this process with the
        /// new feed; write errors are only traced.
        /// </summary>
        private void SaveFeed(string feedJson)
        {
            _localFeedJson = feedJson;
            try
            {
                _fileSystem.Directory.CreateDirectory(Path.GetDirectoryName(FeedFilePath));
                _fileSystem.File.WriteAllText(FeedFilePath, feedJson, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                _tracer.LogDiag("Feed", "Error saving feed", ex);
            }
        }

        /// <summary>
        /// Parses at most once per load flag; a null result is cached too, so a missing or broken
        /// file is not re-read until a download clears _feedLoaded.
        /// </summary>
        public BelroDorFeed GetFeed()
        {
            lock (_feedLock)
            {
                if (!_feedLoaded)
                {
                    _feed = GetFeedInternal();
                    _feedLoaded = true;
                }

                return _feed;
            }
        }

        private BelroDorFeed GetFeedInternal()
        {
            try
            {
                string feedJson;
                if (_localFeedJson != null)
                {
                    _tracer.LogDiag("Feed", "Loading feed from memory");
                    feedJson = _localFeedJson;
                }
                else
                {
                    if (!_fileSystem.File.Exists(FeedFilePath))
                    {
                        _tracer.LogDiag("Feed", $"Feed file '{FeedFilePath}' does not exist.");
                        return null;
                    }

                    _tracer.LogDiag("Feed", $"Loading feed from '{FeedFilePath}'");

                    feedJson = _fileSystem.File.ReadAllText(FeedFilePath);
                }

                FeedEnvelope feedEnvelope = JsonConvert.DeserializeObject<FeedEnvelope>(feedJson);
                if (feedEnvelope == null)
                {
                    return null;
                }

                if (feedEnvelope.Age.TotalDays > 14)
                {
                    _tracer.LogDiag("Feed", $"Feed is outdated by {feedEnvelope.Age.TotalDays:F0} days");
                }

                if (string.IsNullOrWhiteSpace(feedEnvelope.Data))
                {
                    return null;
                }

                // Data starting with '{' is taken as plain JSON; anything else goes through
                // DataDecryptionService.Decrypt first.
                string json = feedEnvelope.Data.StartsWith("{")
                    ? feedEnvelope.Data
                    : DataDecryptionService.Decrypt(feedEnvelope.Data);

                BelroDorFeed feed = JsonConvert.DeserializeObject<BelroDorFeed>(json);
                if (feed != null)
                {
                    feed.Age = feedEnvelope.Age;
                }

                return feed;
            }
            catch (Exception ex)
            {
                TelemetryServiceEvents.TrackInternalError(TelemetryService.Instance, ex);

                _tracer.LogDiag("Feed", "Error loading feed", ex);
                return null;
            }

        }

        /// <summary>
        /// Returns an empty array, a single item, or every warning that passed the filters;
        /// telemetryData defaults to TelemetryContext.TelemetryData for condition checks.
        /// </summary>
        public FeedItem[] GetFeedItemsToDisplay(BelroDorFeed feed, IDictionary<string, string> telemetryData = null)
        {
            if (feed?.Items == null)
            {
                return Array.Empty<FeedItem>();
            }

            telemetryData ??= TelemetryContext.TelemetryData;

            var today = DateTime.UtcNow.Date;

            // Dates are compared with today's UTC midnight: ValidUntil today 12:00 still passes,
            // while ValidFrom today 12:00 fails until tomorrow. The chance draw runs before the
            // condition check.
            FeedItem[] consideredFeedItems = feed.Items.Where(i => !string.IsNullOrWhiteSpace(i.Id))
                .Where(i => !string.IsNullOrWhiteSpace(i.Message))
                .Where(i => i.ValidFrom == null || i.ValidFrom <= today) // we accept items that are valid since yesterday (because it is "UTC" and we may be in another timezone)
                .Where(i => i.ValidUntil == null || i.ValidUntil >= today) // we accept items that are valid until tomorrow (because it is "UTC" and we may be in another timezone)
                .Where(i => ProbabilityApplies(GetProbability(i)))
                .Where(i => i.Condition == null || ExpressionApplies(i.Condition))
                .ToArray();

            if (consideredFeedItems.Length <= 1)
            {
                // That one is easy...
                return consideredFeedItems;
            }

            _tracer.LogDiag("Feed", $"Choosing from {consideredFeedItems.Length} considered feed items.");

            // we prefer "Warnings" by default because they have a higher priority ...
            FeedItem[] warnings = consideredFeedItems.Where(i => i.Type == "Warning").ToArray();
            // Any surviving Warning (exact, case-sensitive type) wins: all warnings are returned
            // and other items are dropped.
            if (warnings.Length > 0)
            {
                return warnings;
            }

            return new[] { consideredFeedItems[_random.Next(consideredFeedItems.Length)] };

            // A condition that fails to parse or evaluate counts as false, hiding the item and
            // reporting the error.
            bool ExpressionApplies(string condition)
            {
                try
                {
                    return _telemetryExpressionParser.Parse(condition).Evaluate(new TelemetryExpressionInput(telemetryData));
                }
                catch (Exception ex)
                {
                    TelemetryServiceEvents.TrackInternalError(TelemetryService.Instance, ex);
                    _tracer.LogDiag("Feed", "Error evaluating condition", ex);
                    return false;
                }
            }

            // A probability of 1 or more passes without a draw; otherwise NextDouble is in [0, 1),
            // so 0.3 passes about 30 percent of the time.
            bool ProbabilityApplies(double probability) => probability >= 1 || _random.NextDouble() <= probability;
        }

        /// <summary>
        /// An explicit Probability is used as given; otherwise Info gives 0.5, Warning 1 and any
        /// other type, such as Hint, 0.3.
        /// </summary>
        internal static double GetProbability(FeedItem feedItem)
        {
            if (feedItem.Probability is { } configuredProbability)
            {
                return configuredProbability;
            }

            return feedItem.Type switch
            {
                "Info" => 0.5,
                "Warning" => 1,
                _ => 0.3
            };
        }

        /// <summary>
        /// False when the feed, its revoked list or the license is null; otherwise the id formatted
        /// with "D" is matched against each entry ignoring case.
        /// </summary>
        public bool IsLicenseRevoked(BelroDorFeed feed, Licensing.LicenseInfo license)
        {
            if (feed?.RevokedLicenses == null || license == null)
            {
                return false;
            }

            string licenseIdString = license.Id.ToString("D");

            return feed.RevokedLicenses.Any(id =>
                string.Equals(id, licenseIdString, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
