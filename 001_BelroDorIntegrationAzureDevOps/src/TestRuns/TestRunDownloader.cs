/*
 * Downloads data for one Azure DevOps test run through the test management client: .trx
 * attachments saved into a temporary folder, results, sub-results, attachments as Base64 text and
 * the run's pipeline reference. Initialize must be called first; it stores the run id and creates
 * a unique folder, and all other methods query that run in the project named by the settings. The
 * HTTP client is only created on the first request. Dispose deletes the folder and its content,
 * logging instead of throwing if that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.IO;
using Path = BelroDor.IO.Path;

namespace BelroDor.Integration.AzureDevOps.TestRuns
{
    public class TestRunDownloader : IDisposable
    {
        private readonly BelroDorTracer _tracer;
        private readonly BelroDorSettings _settings;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Lazy defers connecting until the first request, so constructing the downloader makes no
        /// remote call.
        /// </summary>
        private readonly Lazy<ITestManagementHttpClient> _testManagementHttpClient;

        /// <summary>
        /// Zero until Initialize runs; every request targets this run.
        /// </summary>
        private int _testRunId;

        public string DownloadFolder { get; private set; }

        private ITestManagementHttpClient TestManagementHttpClient => _testManagementHttpClient.Value;

        public TestRunDownloader(BelroDorTracer tracer, BelroDorSettings settings, IAdoConnection adoConnection,
            IFileSystem fileSystem)
        {
            _tracer = tracer;
            _settings = settings;
            _fileSystem = fileSystem;
            _testManagementHttpClient = new Lazy<ITestManagementHttpClient>(adoConnection.GetTestManagementHttpClient);
        }

        public void Initialize(int testRunId)
        {
            _testRunId = testRunId;
            // The random part makes each folder unique, e.g. TestRun_57_<random name> under the
            // temp path, so repeated downloads of one run don't collide.
            DownloadFolder = Path.Combine(_fileSystem.Path.GetTempPath(), $"TestRun_{_testRunId}_{Path.GetRandomFileName()}");
            _fileSystem.Directory.CreateDirectory(DownloadFolder);
        }

        public List<(string fileName, string path)> DownloadTrxFiles()
        {
            List<TestAttachment> testAttachments;

            // Any failure listing attachments is reported as a missing run, keeping the original
            // as inner exception; failures in later downloads propagate unchanged.
            try
            {
                testAttachments = TestManagementHttpClient.GetTestRunAttachments(_settings.RemoteProjectName, _testRunId);
            }
            catch (Exception e)
            {
                throw new BelroDorIntegrationException(ErrorCode.AdoTestRunNotFound, $"Unable to load Test Run #{_testRunId}. Make sure you specify a valid Test Run ID that belongs to the Azure DevOps project '{_settings.RemoteProjectName}'.", e);
            }

            var downloadedAttachments = new List<(string fileName, string path)>();

            // A null attachment list is treated as empty, giving an empty result.
            foreach (var attachment in testAttachments ?? new List<TestAttachment>())
            {
                // Case-insensitive match, so "results.TRX" is downloaded too; attachments with
                // other extensions are skipped.
                if (".trx".Equals(Path.GetExtension(attachment.FileName), StringComparison.CurrentCultureIgnoreCase))
                {
                    // Prefixing the attachment id keeps same-named files apart, e.g.
                    // 12_results.trx and 13_results.trx.
                    var downloadPath = Path.Combine(DownloadFolder,
                        $"{attachment.Id}_{attachment.FileName}");

                    _tracer.LogDiag("TestResult",
                        $"Downloading Test Run attachment {attachment.FileName} from {attachment.Url} to {downloadPath}");

                    var attachmentStream = TestManagementHttpClient.GetTestRunAttachmentContent(_settings.RemoteProjectName, _testRunId,
                        attachment.Id);

                    using (Stream destinationStream = _fileSystem.File.Create(downloadPath))
                    {
                        attachmentStream.CopyTo(destinationStream);
                        // Each entry pairs the attachment's original name with its local path.
                        downloadedAttachments.Add((attachment.FileName, downloadPath));
                    }
                }
            }

            return downloadedAttachments;
        }

        public List<TestCaseResult> LoadTestResults()
        {
            var testResults = TestManagementHttpClient.GetTestResults(_settings.RemoteProjectName, _testRunId);
            _tracer.LogDiag("TestResult", $"Loaded {testResults.Count} test results for Test Run");
            return testResults;
        }

        public List<TestSubResult> LoadTestSubResults(int testResultId)
        {
            var testResult = TestManagementHttpClient.GetTestResultById(_settings.RemoteProjectName, _testRunId, testResultId, ResultDetails.SubResults);
            // A missing sub-result list becomes empty so the count and callers never see null.
            var testSubResults = testResult.SubResults ?? new List<TestSubResult>();
            _tracer.LogDiag("TestResult", $"Loaded {testSubResults.Count} test sub-results for Test Run result #{testResultId}");
            return testSubResults;
        }

        public List<TestAttachment> GetAttachments(TestCaseResult testCaseResult, int? testSubResultId)
        {
            // A sub-result id selects the sub-result endpoint; without one the result-level
            // attachments are listed.
            return testSubResultId != null ? TestManagementHttpClient.GetTestSubResultAttachments(_settings.RemoteProjectName, _testRunId, testCaseResult.Id, testSubResultId.Value) : TestManagementHttpClient.GetTestResultAttachments(_settings.RemoteProjectName, _testRunId, testCaseResult.Id);
        }

        public string DownloadAttachmentBase64Encoded(TestAttachment attachment, TestCaseResult testCaseResult, int? testSubResultId)
        {
            var attachmentStream = testSubResultId != null ?
                TestManagementHttpClient.GetTestSubResultAttachmentContent(_settings.RemoteProjectName,
                    _testRunId,
                    testCaseResult.Id,
                    attachment.Id,
                    testSubResultId.Value)
                :
                TestManagementHttpClient.GetTestResultAttachmentContent(_settings.RemoteProjectName,
                    _testRunId,
                    testCaseResult.Id,
                    attachment.Id);

            return attachmentStream.ConvertToBase64();
        }

        /// <summary>
        /// Tries, in order, the run's own pipeline reference, a build id that parses as an integer,
        /// then a nonzero release id; e.g. build id "1234" gives PipelineId 1234, while "abc" falls
        /// through to the release check, and null is returned when none apply.
        /// </summary>
        public PipelineReference GetPipelineReference()
        {
            var testRun = TestManagementHttpClient.GetTestRunById(_settings.RemoteProjectName, _testRunId);

            if (testRun.PipelineReference != null)
            {
                return testRun.PipelineReference;
            }

            if (testRun.Build != null && !string.IsNullOrEmpty(testRun.Build.Id) && int.TryParse(testRun.Build.Id, out var buildId))
            {
                return new PipelineReference { PipelineId = buildId };
            }

            if (testRun.Release != null && testRun.Release.Id != 0)
            {
                return new PipelineReference {PipelineId = testRun.Release.Id};
            }

            return null;
        }

        public void Dispose()
        {
            // Null means never initialized or already disposed, so a second Dispose does nothing.
            if (DownloadFolder != null)
            {
                try
                {
                    // Recursive delete; a failure is only logged so disposal never throws.
                    _fileSystem.Directory.Delete(DownloadFolder, true);
                }
                catch (Exception exception)
                {
                    _tracer.LogVerbose($"Unable to delete download folder {DownloadFolder}.", exception);
                }

                // Cleared even after a failed delete, so no second attempt is made.
                DownloadFolder = null;
            }
        }
    }
}
