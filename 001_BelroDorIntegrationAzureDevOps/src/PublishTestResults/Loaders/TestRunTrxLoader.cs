/*
 * Loads test results for publishing from an existing Azure DevOps test run rather than from a
 * local file. The run id comes from the result source or from the VSTEST_TESTRUNID environment
 * variable. A downloader fetches the run's TRX attachments, each one is parsed by a nested TRX
 * loader that records attachment names with empty content, and the parsed runs are merged into
 * one. Result attachments are then filled in by pairing local TRX results with remote results, or
 * their sub-results, newest first per test name, and downloading the files matched by name. The
 * publish context finally records the source run id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.Common;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults;
using BelroDor.Integration.AzureDevOps.TestRuns;
using BelroDor.IO;
using BelroDor.Plugins;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Loaders;
using BelroDor.SpecFlow;
using BelroDor.Synchronization;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;
using AdoTrxLoaderBase = BelroDor.PublishTestResults.Loaders.TrxLoader;

namespace BelroDor.Integration.AzureDevOps.PublishTestResults.Loaders
{
    /// <summary>
    /// Chosen through CanProcess when the configured result format is TestRunTrx. It holds only
    /// constants, so each LoadTestResult call creates and uses its own downloader.
    /// </summary>
    public class TestRunTrxLoader : ITestResultLoader
    {
        /// <summary>
        /// Read only when the result source gives no value; an empty variable counts as unset.
        /// </summary>
        internal const string VSTEST_ENV_VAR_NAME = "VSTEST_TESTRUNID";

        public const string FileFormatSpecifier = "TestRunTrx";

        public string ServiceDescription => $"{FileFormatSpecifier}: TRX-based Azure DevOps TestRun";

        public bool CanProcess(TestResultLoaderProviderArgs args)
        {
            return args.TestResultConfiguration.IsResultFormat(FileFormatSpecifier);
        }

        private static bool IsVsTestEnvVarSpecified()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(VSTEST_ENV_VAR_NAME));
        }

        public LocalTestRun LoadTestResult(TestResultLoaderProviderArgs args)
        {
            TelemetryService.Instance.TrackFeatureUsage("pubtr_testrun_load");

            // Only a missing value falls back to the environment; any value that is present, even
            // a non-numeric one, goes straight to parsing below.
            string testRunIdString = args.TestResultSource?.Value;
            if (testRunIdString == null)
            {
                if (IsVsTestEnvVarSpecified())
                {
                    testRunIdString = Environment.GetEnvironmentVariable(VSTEST_ENV_VAR_NAME);
                    args.Tracer.TraceInformation("Using the environment variable VSTEST_TESTRUNID as Test Run ID: " + testRunIdString);
                }
                else
                {
                    throw new BelroDorConfigurationException(ConfigErrorCode.PublishTestResultsMissingResult,
                        "No Test Run ID provided for loading the results and the VSTEST_TESTRUNID environment variable is not set. " +
                        "The Test Run ID has to be provided either using the '--testResultFile' (-r) command line argument or through the VSTEST_TESTRUNID environment variable that is set automatically by the VSTest task.");
                }
            }

            // For example, '1234' becomes run 1234, while 'results.trx' throws here.
            if (!int.TryParse(testRunIdString, out int testRunId))
                throw new BelroDorException(ErrorCode.PublishTestResultsTestRunDownloadResultNotTestRunId, $"The provided result '{testRunIdString}' is not a Test Run ID. Please specify a numeric Test Run ID as result.");

            // The downloader must be initialized with the run id before any download, attachment,
            // sub-result or pipeline call is made on it.
            var testRunDownloader = CreateDownloader(args);
            testRunDownloader.Initialize(testRunId);

            // Each entry pairs the attachment file name (Item1) with the path of its downloaded
            // copy (Item2).
            var trxFiles = testRunDownloader.DownloadTrxFiles();
            if (trxFiles.Count == 0)
                throw new BelroDorException(ErrorCode.PublishTestResultsTestRunDownloadNoTrxAttachments,
                    $"The Test Run #{testRunId} does not contain TRX file attachments. " +
                    $"This can be caused by a configuration error during test execution or by an unset 'Upload test attachments' (publishRunAttachments) setting in VSTest task.");

            args.Tracer.LogVerbose($"{trxFiles.Count} TRX files downloaded from Test Run {testRunId}.");

            var localTestRuns = new List<LocalTestRun>();

            foreach (var trxFile in trxFiles)
            {
                // A fresh nested loader is used for each TRX file. It leaves result attachments as
                // name-only entries with empty content, which are filled from the test run later.
                var loader = new TrxLoaderForDownloaded();
                var loaderProviderArgs = new TestResultLoaderProviderArgs(args.CommandContext, args.TestResultConfiguration, trxFile.Item2);
                var localTestRun = loader.LoadTestResult(loaderProviderArgs);

                // The TRX file itself is kept as a run-level attachment, read from the download
                // folder, so the downloader must not be disposed before this point.
                localTestRun.Attachments.Add(new TestRunAttachment
                {
                    FileName = trxFile.Item1,
                    Base64Content = Convert.ToBase64String(args.CommandContext.FileSystem.File.ReadAllBytes(trxFile.Item2)),
                });

                localTestRuns.Add(localTestRun);
            }

            LocalTestRun loadedTestRun = new LocalTestRunMerger().Merge(localTestRuns);

            // Counts the name-only attachments collected from all TRX files; when there are none,
            // the per-result matching and downloads are skipped.
            int attSum = loadedTestRun.TestResults.SelectMany(tr => tr.Attachments).Count();
            if (attSum == 0)
                args.Tracer.LogVerbose("No additional attachments referred from TRX files.");
            else
                LoadTestResultAttachments(loadedTestRun, testRunDownloader, args);

            var publishContext = args.CommandContext.PublishTestResultContext.AsAdoContext();
            publishContext.SourceTestRunId = testRunId;

            // Only a pipeline reference with a non-zero id sets DisableSourceTestRun; a null
            // reference or an id of 0 leaves the flag as it was.
            var pipelineReference = testRunDownloader.GetPipelineReference();
            if (pipelineReference != null && pipelineReference.PipelineId != 0)
            {
                args.Tracer.LogDiag("TestResult", $"Test Run was associated to pipeline #{pipelineReference.PipelineId}.");
                publishContext.DisableSourceTestRun = true;
            }
            else
            {
                args.Tracer.LogDiag("TestResult", "Test Run was not associated to pipeline, source Test Run will not be disabled.");
            }

            // With the TestResult diagnostic category enabled, the downloader is not disposed, so
            // its download folder is kept; otherwise it is disposed here.
            if (args.Tracer.IsDiagCategoryEnabled("TestResult"))
                args.Tracer.LogDiag("TestResult", $"Download folder {testRunDownloader.DownloadFolder} preserved.");
            else
                testRunDownloader.Dispose();

            return loadedTestRun;
        }

        private void LoadTestResultAttachments(LocalTestRun localTestRun, TestRunDownloader testRunDownloader, TestResultLoaderProviderArgs args)
        {
            int totalDownloadedFiles = 0;

            // Local results are keyed by ClassName.MethodName and sorted newest first, so repeated
            // runs of one test line up by position with the remote list, which is sorted the same
            // way.
            var localTestResultDict = localTestRun.TestResults
                .GroupBy(r => r.ClassName + "." + r.MethodName)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.StartTime).ToList());

            // Remote results are keyed by AutomatedTestName, and null names fall under an empty
            // key. A match needs this name to equal the local class-dot-method key exactly.
            var testResultDict = testRunDownloader.LoadTestResults()
                .GroupBy(r => r.AutomatedTestName ?? "")
                .ToDictionary(g => g.Key, g => g.OrderByDescending(r => r.StartedDate).ToList());

            foreach (var localPair in localTestResultDict)
            {
                int attCount = localPair.Value.Sum(r => r.Attachments.Count);
                if (attCount == 0)
                {
                    args.Tracer.LogDiag("TestResult", $"No attachments needed for test '{localPair.Key}'");
                    continue;
                }

                // With no remote results for this test, an empty list is used, so every local
                // result below that has attachments ends in a warning.
                if (!testResultDict.TryGetValue(localPair.Key, out var remoteResults))
                {
                    remoteResults = new List<TestCaseResult>();
                    args.Tracer.LogDiag("TestResult", $"No test result found with test '{localPair.Key}'");
                }

                // When there are more local results than remote ones, sub-results are loaded for
                // every remote result of this test. For example, 3 TRX results against 1 remote
                // result with 3 sub-results give 3 flat entries to pair with.
                if (localPair.Value.Count > remoteResults.Count)
                {
                    ExpandSubResults(remoteResults, testRunDownloader);
                }

                // Flattens the remote results to (result, sub-result) pairs. A result without
                // sub-results appears once with a null sub-result, and a result with sub-results
                // contributes one pair per sub-result instead of itself.
                var flatRemoteResults = remoteResults
                    .Where(r=>r.SubResults == null || r.SubResults.Count == 0)
                    .Select(r=>(r,(TestSubResult)null))
                    .Union(remoteResults
                        .Where(r=>r.SubResults != null && r.SubResults.Count > 0)
                        .SelectMany(r=>r.SubResults, (r,sr)=>(r,sr)))
                    .ToArray();

                args.Tracer.LogDiag("TestResult", $"Matching {localPair.Value.Count} TRX result with {flatRemoteResults.Length} TestRun results for test '{localPair.Key}'...");

                // Pairing is by index. The index also advances over local results without
                // attachments, so positions stay aligned with the remote list.
                for (int i = 0; i < localPair.Value.Count; i++)
                {
                    var localResult = localPair.Value[i];
                    if (localResult.Attachments.Count == 0)
                        continue;

                    // A local result beyond the remote count cannot be paired, so it only gets a
                    // warning and its attachments keep empty content.
                    if (flatRemoteResults.Length <= i)
                    {
                        args.Tracer.TraceWarning(WarningCode.PublishTestResultsUnableToFindTestResultForAttachments,
                            $"Unable to find attachments for TRX result '{localResult.ClassName}.{localResult.MethodName}', index: {i}");
                        continue;
                    }

                    var flatRemoteResult = flatRemoteResults[i];
                    totalDownloadedFiles += DownloadAttachments(localResult, flatRemoteResult, testRunDownloader, args);
                }
            }

            args.Tracer.LogVerbose($"Downloaded {totalDownloadedFiles} Test Result attachments from the Test Run.");
        }

        /// <summary>
        /// Fills each name-only attachment of one local result with content downloaded from its
        /// paired remote result or sub-result, and returns how many files were downloaded.
        /// </summary>
        private int DownloadAttachments(LocalTestResult localResult, (TestCaseResult, TestSubResult) remoteResult, TestRunDownloader testRunDownloader, TestResultLoaderProviderArgs args)
        {
            int totalDownloadedFiles = 0;
            bool isSingleSubResultAttEvaluated = false;

            // The sub-result id travels with each listed attachment so that the later download
            // targets the same result or sub-result it was listed from.
            var testRunAttachments = testRunDownloader.GetAttachments(remoteResult.Item1, remoteResult.Item2?.Id).Select(a => new {
                Attachment=a, // TestAttachment
                SubResultId=remoteResult.Item2?.Id, // If remote result contains subresults, atts are store on them, so set this member
            }).ToList();

            foreach (var localAttachment in localResult.Attachments)
            {
                // File names are compared case-insensitively, and the first match wins.
                var testRunAttachment = testRunAttachments.FirstOrDefault(a => string.Equals(a.Attachment.FileName,localAttachment.FileName,StringComparison.OrdinalIgnoreCase));

                // When a plain result lacks a file, the attachments of sub-result 1 are fetched
                // and appended once per call. Any later missing files are looked up only in this
                // widened list.
                if (testRunAttachment == null && remoteResult.Item2 == null && !isSingleSubResultAttEvaluated)
                {
                    try
                    {
                        int subResultIndex = 1;
                        args.Tracer.LogDiag("TestResult", $"Unable to find attachment '{localAttachment.FileName}' for TRX result '{localResult.ClassName}.{localResult.MethodName}'. Trying to load it from sub-result #{subResultIndex}.");
                        var subResultAttachments = testRunDownloader.GetAttachments(remoteResult.Item1, subResultIndex).Select(a => new {
                            Attachment=a,
                            SubResultId=(int?)subResultIndex,
                        });
                        testRunAttachments.AddRange(subResultAttachments);

                        testRunAttachment = testRunAttachments.FirstOrDefault(a => string.Equals(a.Attachment.FileName,localAttachment.FileName,StringComparison.OrdinalIgnoreCase));
                    }
                    catch (AggregateException ex) when (ex.InnerExceptions.Any(e=>e is VssException))
                    {
                        args.Tracer.LogDiag("TestResult", "Loading attachments from single sub-result failed.", ex);
                    }

                    isSingleSubResultAttEvaluated = true; // To prevent looking for the subresult att for every missing attachment
                }

                // An unmatched attachment keeps its empty content and is not counted.
                if (testRunAttachment == null)
                {
                    args.Tracer.TraceWarning(WarningCode.PublishTestResultsUnableToFindAttachmentForTestResult,
                            $"Unable to find attachment '{localAttachment.FileName}' for TRX result '{localResult.ClassName}.{localResult.MethodName}', SubResult: {remoteResult.Item2?.Id}");
                    continue;
                }

                localAttachment.Base64Content = testRunDownloader.DownloadAttachmentBase64Encoded(testRunAttachment.Attachment, remoteResult.Item1, testRunAttachment.SubResultId);
                totalDownloadedFiles++;
                args.Tracer.LogDiag("TestResult", $"Downloaded attachment '{localAttachment.FileName}' for TRX result '{localResult.ClassName}.{localResult.MethodName}', SubResult: {remoteResult.Item2?.Id}");
            }

            return totalDownloadedFiles;
        }

        /// <summary>
        /// Replaces each remote result's SubResults with freshly loaded ones, newest first, to
        /// match the local order. The same objects are held in the remote dictionary, so the loaded
        /// sub-results stay on them.
        /// </summary>
        private void ExpandSubResults(List<TestCaseResult> remoteResults, TestRunDownloader testRunDownloader)
        {
            foreach (var resultContainer in remoteResults)
            {
                resultContainer.SubResults = testRunDownloader.LoadTestSubResults(resultContainer.Id)
                    .OrderByDescending(sr => sr.StartedDate).ToList();
            }
        }

        /// <summary>
        /// The downloader is resolved from the command context's object container rather than
        /// constructed here.
        /// </summary>
        private TestRunDownloader CreateDownloader(TestResultLoaderProviderArgs args)
        {
            var appContext = args.CommandContext.AsCommandContext();
            return appContext.ObjectContainer.Resolve<TestRunDownloader>();
        }

        private class TrxLoaderForDownloaded : AdoTrxLoaderBase
        {
            public TrxLoaderForDownloaded() : base(null)
            {
            }

            /// <summary>
            /// Records only the file name with empty content and reads no file, since
            /// DownloadAttachments later supplies the content from the test run.
            /// </summary>
            protected override void HandleAttachment(string filePath, LocalTestResult testResult, TestResultLoaderProviderArgs args)
            {
                testResult.Attachments.Add(new TestRunAttachment
                {
                    FileName = Path.GetFileName(filePath),
                    Base64Content = "",
                });
            }
        }
    }
}
