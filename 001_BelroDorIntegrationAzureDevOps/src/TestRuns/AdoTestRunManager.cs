/*
 * Publishes local test results to Azure DevOps as a Test Run. It creates an empty run, converts
 * each test point's local result into a TestCaseResult, and adds those results to the run. It then
 * uploads the attachments and marks the results and the run as completed. Each local result
 * becomes iteration details with action results that match the test case steps, and nested inner
 * results become sub-results. Server-assigned sub-result ids are copied back onto the locally
 * built objects before any attachment is uploaded, because sub-result attachments are addressed by
 * those ids. The test management client is taken once from the connection and used for every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.IO;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using TestOutcome = BelroDor.PublishTestResults.TestOutcome;

namespace BelroDor.Integration.AzureDevOps.TestRuns
{
    /// <summary>
    /// This class is responsible for creating the Azure DevOps Test Run.
    /// </summary>
    public class AdoTestRunManager
    {
        private readonly BelroDorTracer _tracer;
        private readonly BelroDorSettings _settings;
        private readonly IAdoConnection _adoConnection;
        private readonly IConsole _console;
        private readonly IFileSystem _fileSystem;
        /// <summary>
        /// Obtained once in the constructor from the connection; every REST call in this class goes
        /// through this client.
        /// </summary>
        private readonly ITestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// The maximum number of sub-results supported by the Azure DevOps pipeline test results
        /// </summary>
        public const int MaximumSupportedSubResultCount = 1000;

        /// <summary>
        /// Joins lines inside a step's ErrorMessage, because each action result shows its message
        /// as one text block.
        /// </summary>
        private const string StepErrorMessageLineSeparator = " / ";

        /// <summary>
        /// Policy that decides whether console output and file attachments are published for a
        /// given outcome; read from configuration on every use, not cached.
        /// </summary>
        private AttachmentPublishType PublishAttachmentsForPassingTests => _settings.Configuration.PublishTestResults.PublishAttachmentsForPassingTests;

        public AdoTestRunManager(BelroDorTracer tracer, BelroDorSettings settings, IAdoConnection adoConnection, IConsole console, IFileSystem fileSystem)
        {
            _tracer = tracer;
            _settings = settings;
            _adoConnection = adoConnection;
            _console = console;
            _fileSystem = fileSystem;
            _testManagementHttpClient = adoConnection.GetTestManagementHttpClient();
        }

        /// <summary>
        /// Runs the whole publish in a fixed order: create the run, build all results, add them,
        /// upload run attachments, then complete the run. Results need the run id, and the final
        /// update must come after everything else has been attached. The dictionary's enumeration
        /// order decides the order in which results are sent. The returned run is the one from the
        /// final update call.
        /// </summary>
        public TestRun CreateTestRun(TestPlanIdentifier testPlanId, RunCreateSettings runCreateSettings, Dictionary<TestPointDetails, TestCaseResultDetails> resultsByTestPointId, List<GenericTestRunAttachment> attachmentsWithType)
        {
            _tracer.TraceInformation("Preparing Test Run...");

            // A missing pipeline reference counts as disabled, so the later build and release
            // fields fall back to 0, "" or null.
            bool isBuildPipelineReferenceEnabled = runCreateSettings.BuildPipelineReference?.IsEnabled() ?? false;
            bool isReleasePipelineReferenceEnabled = runCreateSettings.ReleasePipelineReference?.IsEnabled() ?? false;
            // The identity is computed once and reused as the run's RunBy and as each result's
            // RunBy and Owner.
            IdentityRef runBy = GetRunBy(runCreateSettings, isBuildPipelineReferenceEnabled, isReleasePipelineReferenceEnabled);

            _tracer.LogVerbose("Creating empty Test Run...");

#pragma warning disable CS0618
            // Positional constructor: the plan is referenced by its id string, the build id falls
            // back to 0 when the build reference is disabled, and the automated flag is true only
            // for the Automated run type. The started date is sent as a UTC sortable string, or
            // null when none is set.
            var testRunInfo = new RunCreateModel(
                runCreateSettings.RunName,
                "",
                null,
                new ShallowReference(testPlanId.ToString()),
                null,
                isBuildPipelineReferenceEnabled ? runCreateSettings.BuildPipelineReference.BuildId ?? 0 : 0,
                "",
                runCreateSettings.RunType == TestRunType.Automated,
                "",
                "",
                "",
                "",
                "",
                GetRunComment(runCreateSettings.TestRunSettings, runCreateSettings.TestRunContext),
                "",
                GetTestRunDate(runCreateSettings.StartedDate),
                "",
                null,
                null,
                null,
                null,
                runBy,
                isBuildPipelineReferenceEnabled ? runCreateSettings.BuildPipelineReference.BuildPlatform ?? "" : "",
                isBuildPipelineReferenceEnabled ? runCreateSettings.BuildPipelineReference.BuildFlavor ?? "" : "",
                isReleasePipelineReferenceEnabled ? runCreateSettings.ReleasePipelineReference.ReleaseUri : null,
                isReleasePipelineReferenceEnabled ? runCreateSettings.ReleasePipelineReference.ReleaseEnvironmentUri : null,
                null,
                "",
                null);

            RunCreateModel createModel;
            createModel = testRunInfo;

            // Set separately from the constructor; it stays null unless at least one of the job,
            // phase or stage names is given.
            createModel.PipelineReference = CreateBuildPipelineReference(runCreateSettings.BuildPipelineReference);
#pragma warning restore CS0618

            TestRun testRun = _testManagementHttpClient.CreateTestRun(createModel, _settings.RemoteProjectName);
            // Stored in the shared run context before any result is built, so result comments and
            // the final run comment can use the run id and URL.
            runCreateSettings.TestRunContext.TestRunId = testRun.Id.ToString();
            runCreateSettings.TestRunContext.TestRunUrl = testRun.WebAccessUrl;
            _tracer.LogVerbose($"Adding {resultsByTestPointId.Count} test results...");

            // ToArray builds every result, and registers every pending attachment, before anything
            // is uploaded.
            var testCaseResultsWithAttachments = resultsByTestPointId.Select(pair => CreateTestCaseResult(pair.Value, pair.Key, runCreateSettings.TestRunContext, runCreateSettings.TestResultSettings, runBy, runCreateSettings.UseExpectedResultForThenSteps, runCreateSettings.TestConfiguration)).ToArray();

            AddTestResults(testCaseResultsWithAttachments, testRun);

            _tracer.TraceInformation("Completing Test Run...");

            _tracer.LogVerbose("Adding Test Run attachments...");
            // Run-level attachments are uploaded after the results; one whose source file cannot
            // be read aborts the rest of the publish with a BelroDor error.
            foreach (GenericTestRunAttachment genericTestRunAttachment in attachmentsWithType)
            {
                CreateAttachment(genericTestRunAttachment, testRun.Id);
            }

            _tracer.LogVerbose("Making Test Run completed...");
            const string state = "Completed";
            // Only the completed date, the state and the comment are filled in; the comment is
            // evaluated again, now with the run id and URL in the context.
            RunUpdateModel updateModel = new RunUpdateModel(
                "",
                GetTestRunDate(runCreateSettings.CompletedDate),
                "",
                state,
                "",
                null,
                "",
                "",
                GetRunComment(runCreateSettings.TestRunSettings, runCreateSettings.TestRunContext));
            return _testManagementHttpClient.UpdateTestRun(updateModel, _settings.RemoteProjectName, testRun.Id);
        }

        /// <summary>
        /// An absent settings object or an absent "comment" value both yield an empty string; the
        /// text is transformed to Markdown.
        /// </summary>
        private string GetRunComment(TestRunSettings testRunSettings, ITestRunContext context)
        {
            return testRunSettings?.GetStringValueOrNull("comment", context, TranformStringContentKeys.TextToMarkdown) ?? "";
        }

        private string GetResultComment(TestResultSettings testResultSettings, ITestResultContext context)
        {
            return testResultSettings?.GetStringValueOrNull("comment", context, TranformStringContentKeys.TextToMarkdown) ?? "";
        }

        /// <summary>
        /// Precedence, last one wins: the connection's authorized identity, then the build's
        /// requested-for id, then the release's requested-for id. When both pipeline references are
        /// enabled and both carry an id, the release id is used; null is returned when no source
        /// gives an identity.
        /// </summary>
        private IdentityRef GetRunBy(RunCreateSettings runCreateSettings, bool isBuildPipelineReferenceEnabled, bool isReleasePipelineReferenceEnabled)
        {
            var result = _adoConnection.AuthorizedIdentity != null
                ? new IdentityRef {Id = _adoConnection.AuthorizedIdentity.Id.ToString()}
                : null;

            if (isBuildPipelineReferenceEnabled && runCreateSettings.BuildPipelineReference.RequestedForId != null)
            {
                result = new IdentityRef
                {
                    Id = runCreateSettings.BuildPipelineReference.RequestedForId
                };
            }

            if (isReleasePipelineReferenceEnabled && runCreateSettings.ReleasePipelineReference.RequestedForId != null)
            {
                result = new IdentityRef
                {
                    Id = runCreateSettings.ReleasePipelineReference.RequestedForId
                };
            }

            return result;
        }

        /// <summary>
        /// Returns a reference only when at least one of the job, phase or stage names is
        /// non-empty. For example, build id 42 with all three names empty yields null rather than a
        /// reference carrying only the pipeline id. Missing attempts default to 0.
        /// </summary>
        private PipelineReference CreateBuildPipelineReference(BuildPipelineReferenceConfiguration pipelineReference)
        {
            if (pipelineReference?.IsEnabled() != true) return null;

            var isSupportedByApi = false;
            var result = new PipelineReference { PipelineId = pipelineReference.BuildId ?? 0 };
            if (!string.IsNullOrEmpty(pipelineReference.JobName))
            {
                isSupportedByApi = true;
                result.JobReference = new JobReference { JobName = pipelineReference.JobName, Attempt = pipelineReference.JobAttempt ?? 0 };
            }
            if (!string.IsNullOrEmpty(pipelineReference.PhaseName))
            {
                isSupportedByApi = true;
                result.PhaseReference = new PhaseReference { PhaseName = pipelineReference.PhaseName, Attempt = pipelineReference.PhaseAttempt ?? 0 };
            }
            if (!string.IsNullOrEmpty(pipelineReference.StageName))
            {
                isSupportedByApi = true;
                result.StageReference = new StageReference { StageName = pipelineReference.StageName, Attempt = pipelineReference.StageAttempt ?? 0 };
            }

            return isSupportedByApi ? result : null;
        }

        /// <summary>
        /// Converts to UTC and formats as the sortable pattern yyyy-MM-ddTHH:mm:ss, with no offset
        /// or fraction; a null input gives null.
        /// </summary>
        private string GetTestRunDate(DateTimeOffset? dateTime)
        {
            if (dateTime == null) return null;
            
            return dateTime.Value.ToUniversalTime().ToString("s");
        }

        /// <summary>
        /// Pushes results of test cases run to Azure DevOps. Actually, it separates all actions per test cases, and then, after test cases successfully created, add action results to them.
        /// </summary>
        private void AddTestResults(IEnumerable<ExtendedTestCaseResult> results, TestRun testRun)
        {
            // Materialized once so that the index-based pairing below matches the order in which
            // the models were sent.
            var resultsArray = results.ToArray();
            TestCaseResult[] testCaseResultModels = resultsArray.Select(r => r.TestCaseResult).ToArray();
            
            // Must run before the upload, because it truncates oversized sub-result lists in place
            // on the models that are about to be sent.
            CheckTestCaseResultAdoLimitations(testCaseResultModels, testRun);
            
            List<TestCaseResult> loadedTestResults = _testManagementHttpClient.AddTestResultsToTestRun(testCaseResultModels, _settings.RemoteProjectName, testRun.Id);

            (TestCaseResult loadedTestResult, ExtendedTestCaseResult sourceTestResult, int sourceTestResultIndex)[] loadedResultsMap = loadedTestResults.Select((r, i) => (r, resultsArray.ElementAtOrDefault(i), i)).ToArray();

            // Counts both the result-level and the per-iteration or per-sub-result attachments
            // that were queued while the results were built.
            var attachmentsCount = loadedResultsMap.Sum(r => r.sourceTestResult?.Attachments.Count ?? 0);
            if (attachmentsCount > 0)
            {
                _tracer.LogVerbose($"Adding {attachmentsCount} test result attachment(s)...");
                // Detailed progress output is enabled only for small batches of ten attachments or
                // fewer.
                var progressBar = new ProgressBar($"Adding {attachmentsCount} test result attachments...", attachmentsCount, _console, "This operation might take several minutes to complete...", 1, attachmentsCount <= 10);

                var attachmentsProcessed = 0;
                foreach (var resultsTuple in loadedResultsMap.Where(r => r.sourceTestResult != null))
                {
                    // Copies the server's sub-result ids onto the locally built sub-results first,
                    // because the queued attachments target those local objects and are addressed
                    // by their Id.
                    GetSubResultIds(resultsTuple.loadedTestResult, resultsTuple.sourceTestResult.TestCaseResult);
                    CreateAttachments(resultsTuple.loadedTestResult, resultsTuple.sourceTestResult, testRun);
                    attachmentsProcessed += resultsTuple.sourceTestResult.Attachments.Count;
                    progressBar.SetProgress(attachmentsProcessed);
                }
                progressBar.Done();
            }

            _tracer.LogVerbose("Completing test results...");
            // Second pass over every returned result: comment cleared, state set to Completed and
            // sub-results dropped from the update payload. Timing and iteration details are copied
            // from the source because the models from the server are what gets sent back.
            foreach ((var testCaseResult, ExtendedTestCaseResult sourceResult, int _) in loadedResultsMap)
            {
                testCaseResult.Comment = "";
                testCaseResult.State = "Completed";
                testCaseResult.SubResults?.Clear();
                if (sourceResult != null)
                {
                    testCaseResult.DurationInMs = sourceResult.TestCaseResult.DurationInMs;
                    testCaseResult.StartedDate = sourceResult.TestCaseResult.StartedDate;
                    testCaseResult.CompletedDate = sourceResult.TestCaseResult.CompletedDate;
                    if (sourceResult.IterationDetails != null)
                    {
                        testCaseResult.IterationDetails = sourceResult.IterationDetails;
                    }
                }
            }

            _testManagementHttpClient.UpdateTestResults(loadedTestResults.ToArray(), _settings.RemoteProjectName, testRun.Id);
        }

        /// <summary>
        /// Caps each result's top-level sub-results at MaximumSupportedSubResultCount. Failed ones
        /// are kept first, then Inconclusive ones, then the rest, each group in its original order.
        /// For example, 1200 sub-results with 5 failed keep those 5 at the front followed by the
        /// first 995 others, and the last 200 of the others are dropped. The survivors are
        /// reordered, and nested sub-results are not counted.
        /// </summary>
        internal void CheckTestCaseResultAdoLimitations(TestCaseResult[] testCaseResults, TestRun testRun)
        {
            foreach (var testCaseResult in testCaseResults)
            {
                var subResults = testCaseResult.SubResults;
                if (subResults != null && subResults.Count > MaximumSupportedSubResultCount)
                {
                    var fullSubResultCount = testCaseResult.SubResults.Count;
                    // The original index is carried along so that ThenBy keeps the order stable
                    // inside each outcome group.
                    testCaseResult.SubResults = testCaseResult.SubResults
                        .Select((result, originalOrder) => (result, originalOrder))
                        .OrderByDescending(t => t.result.Outcome == AdoTestOutcome.Failed.ToString() ? 2 : t.result.Outcome == AdoTestOutcome.Inconclusive.ToString() ? 1 : 0)
                        .ThenBy(t => t.originalOrder)
                        .Select(t => t.result)
                        .Take(MaximumSupportedSubResultCount)
                        .ToList();
                    _tracer.TraceWarning(WarningCode.TestRunSubResultCountExceedsLimit,
                        $"The Test Result '{testCaseResult.TestCaseTitle}' contains {fullSubResultCount} sub-results, more than supported limit {MaximumSupportedSubResultCount} by Azure DevOps. " +
                        $"The sub-result list shown in Azure DevOps Pipeline test results has been truncated, to check all results, open the related Test Run #{testRun.Id} ({testRun.WebAccessUrl}).");
                }
            }
        }

        /// <summary>
        /// Does nothing when either side has no sub-results.
        /// </summary>
        private void GetSubResultIds(TestCaseResult testCaseResult, TestCaseResult originalTestCaseResult)
        {
            if (testCaseResult.SubResults == null || originalTestCaseResult.SubResults == null) return;

            GetSubResultIdsInternal(testCaseResult.SubResults.Zip(originalTestCaseResult.SubResults, (r, o) => (r, o)));
        }

        /// <summary>
        /// Walks both trees in parallel by position; Zip stops at the shorter list, so unmatched
        /// items on either side are left untouched. An id of 0 from the server is ignored, so the
        /// locally numbered id stays.
        /// </summary>
        private static void GetSubResultIdsInternal(IEnumerable<(TestSubResult result, TestSubResult originalResult)> subResults)
        {
            foreach ((var subResult, var originalSubResults) in subResults)
            {
                if (subResult.Id != 0)
                {
                    originalSubResults.Id = subResult.Id;
                }

                if (subResult.SubResults != null && originalSubResults.SubResults != null)
                {
                    GetSubResultIdsInternal(subResult.SubResults.Zip(originalSubResults.SubResults, (r, o) => (r, o)));
                }
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 and then Base64, the form every attachment upload here
        /// expects.
        /// </summary>
        private static TestAttachmentRequestModel CreateTestAttachmentRequestModelFromString(string fileName, string stringContent)
        {
            var base64Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(stringContent));
            return CreateTestAttachmentRequestModelFromBase64Content(fileName, base64Content);
        }

        private static TestAttachmentRequestModel CreateTestAttachmentRequestModelFromBase64Content(string fileName, string base64Stream)
        {
            return new TestAttachmentRequestModel
            {
                AttachmentType = "GeneralAttachment",
                FileName = fileName,
                Stream = base64Stream
            };
        }

        /// <summary>
        /// An iteration target is used only when the result has more than one iteration or is data
        /// driven. Otherwise attachments registered against the single iteration go to the result
        /// itself. A sub-result target always wins, because it is checked first when uploading.
        /// </summary>
        private void CreateAttachments(TestCaseResult testCaseResult, ExtendedTestCaseResult originalResult, TestRun testRun)
        {
            foreach (var (target, attachment) in originalResult.Attachments)
            {
                var targetIteration = originalResult.IterationDetails.Count > 1 || originalResult.TestCaseResult.ResultGroupType == ResultGroupType.DataDriven ? target as TestIterationDetailsModel : null;
                var targetSubResult = target as TestSubResult;
                CreateTestResultAttachment(attachment, testRun, testCaseResult, targetIteration, targetSubResult);
            }
        }

        private void CreateTestResultAttachment(TestAttachmentRequestModel attachment, TestRun testRun, TestCaseResult testCaseResult, TestIterationDetailsModel targetIteration, TestSubResult targetSubResult)
        {
            HandleAttachmentErrors(attachment, attachmentModel =>
            {
                if (targetSubResult != null)
                {
                    _testManagementHttpClient.CreateTestSubResultAttachment(attachmentModel, _settings.RemoteProjectName, testRun.Id, testCaseResult.Id, targetSubResult.Id);
                }
                else if (targetIteration != null)
                {
                    _testManagementHttpClient.CreateTestIterationResultAttachment(attachmentModel, _settings.RemoteProjectName, testRun.Id, testCaseResult.Id,
                        targetIteration.Id);
                }
                else
                {
                    _testManagementHttpClient.CreateTestResultAttachment(attachmentModel, _settings.RemoteProjectName, testRun.Id, testCaseResult.Id);
                }
            });
        }

        /// <summary>
        /// Inline Base64 content takes priority over the source file path.
        /// </summary>
        private void CreateAttachment(GenericTestRunAttachment genericTestRunAttachment, int testRunId)
        {
            var base64Content = genericTestRunAttachment.Base64Content;
            // Content is read from the source file only when no inline Base64 content was
            // supplied; a read failure stops the whole run creation with a BelroDor error.
            if (base64Content == null)
            {
                byte[] fileContent;
                try
                {
                    fileContent = _fileSystem.File.ReadAllBytes(genericTestRunAttachment.SourceFilePath);
                }
                catch (Exception ex)
                {
                    throw new BelroDorException(ErrorCode.TestResultSourceFileLoadFailed, $"The test result attachment file '{genericTestRunAttachment.SourceFilePath}' could not be loaded.", ex);
                }

                base64Content = Convert.ToBase64String(fileContent);
            }

            // The attachment comment is derived from the extension in upper case, for example
            // "report.pdf" gives "PDF File"; a name without an extension gives " File".
            var attachment = new TestAttachmentRequestModel(base64Content, genericTestRunAttachment.FileName, $"{Path.GetExtension(genericTestRunAttachment.FileName).TrimStart('.').ToUpperInvariant()} File", genericTestRunAttachment.AttachmentType);
            HandleAttachmentErrors(attachment, a => _testManagementHttpClient.CreateTestRunAttachment(a, _settings.RemoteProjectName, testRunId));
        }

        /// <summary>
        /// Wraps one upload. Only failures that convert to a VssServiceResponseException are
        /// caught; any other exception propagates to the caller. On a caught failure a warning is
        /// logged and a small text file with the same name plus ".txt" is uploaded in its place,
        /// through the same delegate so that it lands on the same target.
        /// </summary>
        private void HandleAttachmentErrors(TestAttachmentRequestModel attachment, Action<TestAttachmentRequestModel> uploadAttachment)
        {
            TestAttachmentRequestModel CreatePlaceholderAttachment(TestAttachmentRequestModel originalAttachment, string errorMessage)
            {
                var content = $"The original attachment '{originalAttachment.FileName}' could not be uploaded. Please check the pipeline artifacts for the file.{Environment.NewLine}Error: {errorMessage}";
                // The placeholder keeps the original comment and explains the failure in UTF-8
                // text.
                return new TestAttachmentRequestModel(Convert.ToBase64String(Encoding.UTF8.GetBytes(content)), originalAttachment.FileName + ".txt", originalAttachment.Comment, "GeneralAttachment");
            }

            try
            {
                uploadAttachment(attachment);
            }
            catch (Exception e) when (e.AsVssServiceResponseException() != null)
            {
                var ex = e.AsVssServiceResponseException();
                string additionalMessage = e.Message;

                // A 413 response replaces the raw exception text with a size hint; that hint is
                // also written into the placeholder content.
                if (ex.HttpStatusCode == HttpStatusCode.RequestEntityTooLarge)
                {
                    additionalMessage = "The attached file is too large. Files with size over the upload limit (usually 100 MB) cannot be attached.";
                }

                // The full exception is attached to the warning only at verbose output level or
                // above.
                var ex2 = _settings.OutputLevel >= OutputLevel.Verbose ? e : null;
                _tracer.TraceWarning(WarningCode.TestRunDataUploadFailed, $"Unable to upload test result attachment '{attachment.FileName}'. {additionalMessage}", ex2);

                try
                {
                    uploadAttachment(CreatePlaceholderAttachment(attachment, additionalMessage));
                }
                catch (Exception e2)
                {
                    _tracer.LogVerbose("Unable to upload test result attachment placeholder.", e2);
                }
            }
        }

        /// <summary>
        /// Maps one local result onto a TestCaseResult linked to its test point, test case,
        /// revision and configuration. Missing start or end times become default(DateTime) and a
        /// missing duration becomes 0. A result with inner results gets sub-results plus one
        /// iteration per leaf inner result; otherwise the result itself becomes the single
        /// iteration.
        /// </summary>
        private ExtendedTestCaseResult CreateTestCaseResult(TestCaseResultDetails testCaseResultDetails, TestPointDetails testPoint, BelroDor.Tasks.PublishTestResults.TestRunContext testRunContext, TestResultSettings testResultSettings, IdentityRef testRunLastUpdatedBy, bool useExpectedResultForThenSteps, TestRunConfiguration testConfiguration)
        {
            var context = new BelroDor.Tasks.PublishTestResults.TestResultContext
            {
                TestRunContext = testRunContext,
                PublishTestResultContext = testRunContext.PublishTestResultContext,
                TestCaseResultDetails = testCaseResultDetails
            };

            var result = testCaseResultDetails.Result;
            #pragma warning disable CS0618
            var testCaseResult = new TestCaseResult();
            testCaseResult.Outcome = result.Outcome.ToAzureDevOpsOutcome().ToString();
            testCaseResult.State = "Completed";
            testCaseResult.ErrorMessage = result.ErrorMessage;
            testCaseResult.StackTrace = result.ErrorStackTrace;
            testCaseResult.StartedDate = result.StartTime?.UtcDateTime ?? default(DateTime);
            testCaseResult.CompletedDate = result.EndTime?.UtcDateTime ?? default(DateTime);
            testCaseResult.ComputerName = result.ComputerName;
            testCaseResult.DurationInMs = result.Duration?.TotalMilliseconds ?? 0;
            testCaseResult.Comment = GetResultComment(testResultSettings, context);
            testCaseResult.RunBy = testRunLastUpdatedBy;
            testCaseResult.Owner = testRunLastUpdatedBy;

            testCaseResult.Configuration = new ShallowReference(testConfiguration.Id.ToString());
            testCaseResult.TestPoint = new ShallowReference(testPoint.PointId.ToString());
            // GetExistingNumericId is used because the REST reference needs the numeric work item
            // id.
            testCaseResult.TestCase = new ShallowReference(testPoint.TestCaseIdentifier.GetExistingNumericId().ToString());
            testCaseResult.TestCaseRevision = testPoint.TestCaseRevision;
            testCaseResult.TestCaseTitle = testPoint.TestCaseTitle;
            testCaseResult.AutomatedTestStorage = testPoint.AutomationSettings?.AutomatedTestStorage;
            testCaseResult.AutomatedTestName = testPoint.AutomationSettings?.AutomatedTestName;
            testCaseResult.AutomatedTestType = testPoint.AutomationSettings?.AutomatedTestType;
            #pragma warning restore CS0618
            var extendedTestCaseResult = new ExtendedTestCaseResult
            {
                TestCaseResult = testCaseResult
            };

            if (result.InnerResults.Any())
            {
                ProcessInnerResults(testCaseResultDetails, extendedTestCaseResult, useExpectedResultForThenSteps, testPoint);
            }
            else
            {
                CreateIterationDetails(testCaseResultDetails, extendedTestCaseResult, result, useExpectedResultForThenSteps, true, testPoint);
            }

            return extendedTestCaseResult;
        }

        /// <summary>
        /// The inner-result summary is appended after any configured comment, separated by ";  \n",
        /// where the two spaces force a Markdown line break.
        /// </summary>
        private void ProcessInnerResults(TestCaseResultDetails testCaseResultDetails, ExtendedTestCaseResult result, bool useExpectedResultForThenSteps, TestPointDetails testPointDetails)
        {
            CreateSubResults(testCaseResultDetails.Result, result);
            CreateIterationDetailsForInnerResults(testCaseResultDetails, result, useExpectedResultForThenSteps, testPointDetails);

            var comment = GetInnerResultComment(testCaseResultDetails.Result);
            result.TestCaseResult.Comment = string.IsNullOrEmpty(result.TestCaseResult.Comment) ? comment : result.TestCaseResult.Comment + ";  \n" + comment;
        }

        /// <summary>
        /// Only leaf inner results become iterations, so a nested tree gives one iteration per
        /// leaf, in the order the flattening returns them.
        /// </summary>
        private void CreateIterationDetailsForInnerResults(TestCaseResultDetails testCaseResultDetails, ExtendedTestCaseResult result, bool useExpectedResultForThenSteps, TestPointDetails testPointDetails)
        {
            foreach (var innerResult in testCaseResultDetails.Result.GetFlattenLeafInnerResults())
            {
                CreateIterationDetails(testCaseResultDetails, result, innerResult, useExpectedResultForThenSteps, false, testPointDetails);
            }
        }

        /// <summary>
        /// Iteration ids are 1-based and sequential per result: the id is the current iteration
        /// count plus one, so the third call on a result gives Id 3. The iteration must be added to
        /// the list before another call computes its id.
        /// </summary>
        private void CreateIterationDetails(TestCaseResultDetails testCaseResultDetails, ExtendedTestCaseResult result, LocalTestResult innerResult, bool useExpectedResultForThenSteps, bool isSingleIteration, TestPointDetails testPointDetails)
        {
            int iterationId = result.IterationDetails.Count + 1;
            var iterationDetailsModel = new TestIterationDetailsModel
            {
                Id = iterationId
            };

            var outcome = innerResult.Outcome.ToAzureDevOpsOutcome();
            iterationDetailsModel.Outcome = outcome.ToString();
            iterationDetailsModel.ErrorMessage = innerResult.ErrorMessage;
            iterationDetailsModel.StartedDate = innerResult.StartTime?.UtcDateTime ?? default(DateTime);
            iterationDetailsModel.CompletedDate = innerResult.EndTime?.UtcDateTime ?? default(DateTime);
            iterationDetailsModel.DurationInMs = innerResult.Duration?.TotalMilliseconds * 10000 ?? 0;

            iterationDetailsModel.ActionResults = new List<TestActionResultModel>();
            iterationDetailsModel.Parameters = new List<TestResultParameterModel>();

            // The comment always starts with the name, then adds "Parameters: a: 1, b: 2" and the
            // error message on separate lines when present.
            iterationDetailsModel.Comment = $"Iteration Name: {innerResult.GetName()}";
            if (innerResult.HasInvocationArguments)
            {
                var parameters = string.Join(", ", innerResult.InvocationArguments.Select(dr => dr.Key + ": " + dr.Value));
                iterationDetailsModel.Comment += Environment.NewLine + "Parameters: " + parameters;
            }

            if (innerResult.ErrorMessage != null)
            {
                iterationDetailsModel.Comment += Environment.NewLine + $"Error message: {innerResult.ErrorMessage}";
            }

            // Action results are built before the iteration is added to the result, and
            // attachments are registered after, with the iteration as their target.
            AddActionResults(iterationDetailsModel, innerResult, iterationId, testCaseResultDetails, useExpectedResultForThenSteps, testPointDetails, result);

            result.IterationDetails.Add(iterationDetailsModel);

            // Attachment names get "_Iteration" plus the id only for multi-iteration results, for
            // example "Standard_Console_Output_Iteration2.log".
            var attachmentNameSuffix = isSingleIteration ? "" : "_Iteration" + iterationDetailsModel.Id;
            RegisterInnerResultAttachments(result, innerResult, iterationDetailsModel, attachmentNameSuffix);
        }

        /// <summary>
        /// Queues attachments against the given target, which is either an iteration model or a
        /// sub-result. Standard output and file attachments depend on the outcome policy, but
        /// non-blank standard error is always queued. Nothing is uploaded here; the upload happens
        /// later in AddTestResults.
        /// </summary>
        private void RegisterInnerResultAttachments(ExtendedTestCaseResult testCaseResult, LocalTestResult resultModel, object target, string attachmentNameSuffix = "")
        {
            if (!string.IsNullOrWhiteSpace(resultModel.StdOut) && PublishAttachmentsForPassingTests.ShouldPublishTestOutputAttachments(resultModel.Outcome))
            {
                testCaseResult.Attachments.Add((target, CreateTestAttachmentRequestModelFromString("Standard_Console_Output" + attachmentNameSuffix + ".log", resultModel.StdOut)));
            }

            if (!string.IsNullOrWhiteSpace(resultModel.StdErr))
            {
                testCaseResult.Attachments.Add((target, CreateTestAttachmentRequestModelFromString("Standard_Console_Error" + attachmentNameSuffix + ".log", resultModel.StdErr)));
            }

            if (resultModel.Attachments != null && resultModel.Attachments.Any() && PublishAttachmentsForPassingTests.ShouldPublishFileAttachments(resultModel.Outcome))
            {
                testCaseResult.Attachments.AddRange(resultModel.Attachments.Select(a => (target, CreateTestAttachmentRequestModelFromBase64Content(a.FileName, a.Base64Content))));
            }
        }

        /// <summary>
        /// The step number is the action's position in the iteration plus one, and it counts the
        /// leading ignored steps; for example index 2 with "shot.png" gives "step3_shot.png".
        /// </summary>
        private string GetStepAttachmentFileName(string fileName, TestActionResult testActionResultModel)
        {
            return $"step{testActionResultModel.TestCaseStepIndex + 1}_{fileName}";
        }

        /// <summary>
        /// Pairs an action result with its scenario step index, which is null for the leading
        /// ignored steps, and with its 0-based position in the iteration's ActionResults list.
        /// </summary>
        private class TestActionResult
        {
            public TestActionResultModel ActionResultModel { get; }
            public int? ScenarioStepIndex { get; }
            public int TestCaseStepIndex { get; }

            public TestActionResult(TestActionResultModel actionResultModel, int? scenarioStepIndex, int testCaseStepIndex)
            {
                ActionResultModel = actionResultModel;
                ScenarioStepIndex = scenarioStepIndex;
                TestCaseStepIndex = testCaseStepIndex;
            }
        }

        /// <summary>
        /// Builds one action result per test case step in the iteration. First come
        /// IgnoredTestCaseStepsCount placeholder actions, then one action per scenario step, each
        /// with an id taken from the loaded test case steps. Step results are matched to scenario
        /// steps by position, not by action. Parameters are attached per action with the action's
        /// path so that the iteration shows which values each step used.
        /// </summary>
        internal void AddActionResults(TestIterationDetailsModel iterationDetailsModel, LocalTestResult innerResult, int iterationId, TestCaseResultDetails testCaseResultDetails, bool useExpectedResultForThenSteps, TestPointDetails testPointDetails, ExtendedTestCaseResult extendedTestCaseResult)
        {
            var loadedTestSteps = testPointDetails.GetTestActions();
            for (int i = 0; i < testCaseResultDetails.IgnoredTestCaseStepsCount; i++)
            {
                var testActionResult = CreateTestActionResultModel(iterationDetailsModel, iterationId, GetNextActionId(iterationDetailsModel, loadedTestSteps), null);
                // The placeholder at the parameter-list step is marked Passed and receives every
                // invocation argument, not only the ones a step references.
                if (i == testCaseResultDetails.ParameterListStepIndex)
                {
                    testActionResult.ActionResultModel.Outcome = AdoTestOutcome.Passed.ToString();
                    if (innerResult.HasInvocationArguments)
                    {
                        iterationDetailsModel.Parameters.AddRange(GetParametersForActionResult(testActionResult.ActionResultModel.ActionPath, iterationId, innerResult.InvocationArguments));
                    }
                }
            }

            int scenarioStepIndex = -1;
            TestActionResult lastTestCaseStepResult = null;
            foreach (TestCaseStepSyncData testStep in testCaseResultDetails.LocalArtifactSyncData.TestSteps)
            {
                scenarioStepIndex++;
                TestActionResult testActionResultModel;
                // With the expected-result option on, the first outcome step after a non-outcome
                // step reuses that step's action, so both land on one test case step. The
                // remembered action is cleared afterwards. For Given, When, Then followed by
                // another outcome step: Given gets action 1, When gets action 2, Then merges into
                // action 2, and the next outcome step gets a new action 3.
                if (useExpectedResultForThenSteps && lastTestCaseStepResult != null && testStep.IsOutcomeStep.GetValueOrDefault())
                {
                    testActionResultModel = lastTestCaseStepResult;
                    lastTestCaseStepResult = null;
                }
                else
                {
                    testActionResultModel = CreateTestActionResultModel(iterationDetailsModel, iterationId, GetNextActionId(iterationDetailsModel, loadedTestSteps), scenarioStepIndex);

                    if (!testStep.IsOutcomeStep.GetValueOrDefault())
                    {
                        lastTestCaseStepResult = testActionResultModel;
                    }
                }
                
                if (innerResult.HasStepResults)
                {
                    // The lookup uses the scenario step index, so a merged outcome step still
                    // reads its own step result even though it writes into the shared action.
                    var stepResult = innerResult.StepResults.ElementAtOrDefault(scenarioStepIndex);
                    if (stepResult != null)
                    {
                        // An inconclusive step leaves the action's outcome as it was, which for a
                        // fresh action is Unspecified.
                        if (stepResult.Outcome != TestOutcome.Inconclusive)
                        {
                            SetActionOutcome(testActionResultModel, stepResult.Outcome);
                        }

                        if (stepResult.StartTime != null)
                        {
                            // For a merged action the earliest start is kept, while the completion
                            // date below takes the later step and the durations add up.
                            testActionResultModel.ActionResultModel.StartedDate = testActionResultModel.ActionResultModel.StartedDate == default(DateTime) ? stepResult.StartTime.Value.UtcDateTime : testActionResultModel.ActionResultModel.StartedDate;
                        }

                        if (stepResult.EndTime != null)
                        {
                            testActionResultModel.ActionResultModel.CompletedDate = stepResult.EndTime.Value.UtcDateTime;
                        }

                        if (stepResult.Duration != null)
                        {
                            testActionResultModel.ActionResultModel.DurationInMs += stepResult.Duration.Value.TotalMilliseconds * 10000;
                        }

                        var errorMessage = GetErrorMessageToPublish(stepResult, innerResult);
                        if (errorMessage != null)
                        {
                            AddErrorMessage(testActionResultModel.ActionResultModel, errorMessage);
                        }

                        // Standard output of a step is also appended to the action's ErrorMessage,
                        // through the same line-separator formatting.
                        if (!string.IsNullOrEmpty(stepResult.StdOut))
                        {
                            AddErrorMessage(testActionResultModel.ActionResultModel, stepResult.StdOut);
                        }

                        if (stepResult.Attachments != null)
                        {
                            AddStepAttachments(stepResult, testActionResultModel, extendedTestCaseResult, iterationDetailsModel, innerResult);
                        }
                    }
                }

                if (innerResult.HasInvocationArguments)
                {
                    var sourceArguments = innerResult.InvocationArguments;
                    // Only parameters that the step actually references and that have an
                    // invocation argument are attached to this action.
                    var parameters = GetSourceParametersUsed(testCaseResultDetails.LocalArtifactSyncData, testStep)
                            .Where(p => sourceArguments.ContainsKey(p.ParameterName))
                            .ToDictionary(p => p.ParameterName, p => sourceArguments[p.ParameterName]);
                    iterationDetailsModel.Parameters.AddRange(GetParametersForActionResult(testActionResultModel.ActionResultModel.ActionPath, iterationId, parameters));
                }
            }
        }

        /// <summary>
        /// Messages that are blank or equal to "n/a" in any case are treated as absent. A specified
        /// step message is returned with a "Warning message:" prefix for Warning outcomes and
        /// "Error message:" for outcomes ordered below Warning. A Failed step without a usable
        /// message falls back to the inner result's message, but only when the step's own message
        /// is null; a whitespace step message blocks the fallback and gives null.
        /// </summary>
        private string GetErrorMessageToPublish(TestRunTestStepResult stepResult, LocalTestResult innerResult)
        {
            bool IsSpecified(string message) => !string.IsNullOrWhiteSpace(message) && !"n/a".Equals(message, StringComparison.CurrentCultureIgnoreCase);

            if (IsSpecified(stepResult.ErrorMessage) && stepResult.Outcome <= TestOutcome.Warning)
            {
                return stepResult.Outcome == TestOutcome.Warning ? $"Warning message: {stepResult.ErrorMessage}" : $"Error message: {stepResult.ErrorMessage}";
            }

            if (stepResult.Outcome == TestOutcome.Failed)
            {
                if (stepResult.ErrorMessage != null || innerResult.ErrorMessage != null)
                {
                    var errorMessage = stepResult.ErrorMessage ?? innerResult.ErrorMessage;
                    if (IsSpecified(errorMessage))
                    {
                        return $"Error message: {errorMessage}";
                    }
                }
            }


            return null;
        }

        /// <summary>
        /// Keeps the current outcome when it is set, not Unspecified, and its TestOutcome value is
        /// at most the new one; otherwise it takes the new outcome. A merged action therefore shows
        /// whichever of its steps has the lower TestOutcome value.
        /// </summary>
        private void SetActionOutcome(TestActionResult testActionResultModel, TestOutcome outcome)
        {
            string convertedTestActionResultOutcome = testActionResultModel.ActionResultModel.Outcome != null && testActionResultModel.ActionResultModel.Outcome != AdoTestOutcome.Unspecified.ToString() && (
                                                          int) (TestOutcome) Enum.Parse(typeof(TestOutcome), testActionResultModel.ActionResultModel.Outcome) <= (int) outcome
                ? testActionResultModel.ActionResultModel.Outcome
                : outcome.ToString();
            testActionResultModel.ActionResultModel.Outcome = convertedTestActionResultOutcome;
        }

        /// <summary>
        /// The policy is checked against the whole inner result's outcome, not the step's. Each
        /// file is named after the step in the action's message but is attached to the iteration,
        /// not to the step.
        /// </summary>
        private void AddStepAttachments(TestRunTestStepResult stepResult, TestActionResult testActionResultModel, ExtendedTestCaseResult extendedTestCaseResult, TestIterationDetailsModel testIterationDetailsModel, LocalTestResult testResult)
        {
            if (!PublishAttachmentsForPassingTests.ShouldPublishFileAttachments(testResult.Outcome)) return;

            foreach (TestRunAttachment testRunAttachment in stepResult.Attachments)
            {
                var fileName = GetStepAttachmentFileName(testRunAttachment.FileName, testActionResultModel);
                AddErrorMessage(testActionResultModel.ActionResultModel, $"Attachment: {fileName}");
                extendedTestCaseResult.Attachments.Add((testIterationDetailsModel, CreateTestAttachmentRequestModelFromBase64Content(fileName, testRunAttachment.Base64Content)));
            }
        }

        /// <summary>
        /// Blank messages are skipped. Every line break inside a message gets the separator in
        /// front of it, so "a\nb" becomes "a / \nb". A second message is joined to the first with
        /// the separator plus a new line.
        /// </summary>
        private void AddErrorMessage(TestActionResultModel testActionResultModel, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;

            var errorMessage = Regex.Replace(message.Trim(), @"(\r?\n)", new MatchEvaluator(m => StepErrorMessageLineSeparator + m.Value));

            if (string.IsNullOrEmpty(testActionResultModel.ErrorMessage))
            {
                testActionResultModel.ErrorMessage = errorMessage;
            }
            else
            {
                testActionResultModel.ErrorMessage = testActionResultModel.ErrorMessage + StepErrorMessageLineSeparator + Environment.NewLine + errorMessage;
            }
        }

        /// <summary>
        /// Uses the id of the loaded test case step at the position of the next action.
        /// </summary>
        private int GetNextActionId(TestIterationDetailsModel iterationDetailsModel, ITestAction[] loadedTestSteps)
        {
            // Important: Azure DevOps can't associate test case results to an iteration, if the numbering of the action results are not corresponding to the iteration.
            ITestAction loadedStep = loadedTestSteps?.ElementAtOrDefault(iterationDetailsModel.ActionResults.Count);
            if (loadedStep == null)
            {
                // Without loaded steps, ids continue from the highest existing action path, read
                // as hex: paths "00000003" and "0000000a" give 11; an empty iteration starts at 1.
                if (!iterationDetailsModel.ActionResults.Any()) return 1;
                return iterationDetailsModel.ActionResults.Max(ar => int.Parse(ar.ActionPath, System.Globalization.NumberStyles.HexNumber)) + 1;
            }

            return loadedStep.Id;
        }

        /// <summary>
        /// The action path is the id as eight lowercase hex digits, for example 11 gives
        /// "0000000b", which GetNextActionId parses back. The action starts as Unspecified and is
        /// appended to the iteration immediately, so its position is the list count minus one.
        /// </summary>
        private TestActionResult CreateTestActionResultModel(TestIterationDetailsModel iterationDetailsModel, int iterationId, int actionId, int? localTestCaseStepIndex)
        {
            #pragma warning disable CS0618
            var testActionResultModel = new TestActionResultModel
            {
                ActionPath = actionId.ToString("x8"),
                Outcome = AdoTestOutcome.Unspecified.ToString(),
                IterationId = iterationId,
                Comment = ""
            };
            #pragma warning restore CS0618
            iterationDetailsModel.ActionResults.Add(testActionResultModel);

            return new TestActionResult(testActionResultModel, localTestCaseStepIndex, iterationDetailsModel.ActionResults.Count - 1);
        }

        /// <summary>
        /// Collects the parameter names used in the step's text, doc string and table cells, with
        /// duplicates removed by the set. Each name is resolved to its definition by exact,
        /// case-sensitive match, and names without a definition are dropped.
        /// </summary>
        private IEnumerable<TestCaseParameterDefinition> GetSourceParametersUsed(ArtifactSyncData artifactSyncData, TestCaseStepSyncData step)
        {
            var parameterNames = new HashSet<string>();
            if (step.Text != null) AddParameters(parameterNames, step.Text);
            if (step.DocStringArgument != null) AddParameters(parameterNames, step.DocStringArgument);
            if (step.TableArgument != null)
            {
                foreach (var row in step.TableArgument)
                {
                    foreach (var cell in row)
                    {
                        AddParameters(parameterNames, cell);
                    }
                }
            }

            var parameterDefinitions = artifactSyncData.ParameterDefinitions.ToArray();
            return parameterNames.Select(pn => parameterDefinitions.FirstOrDefault(pv => pv.ParameterName.Equals(pn))).Where(pv => pv != null);
        }

        private void AddParameters(HashSet<string> result, ParameterizedText text)
        {
            foreach (string parameter in GetParametersUsed(text))
            {
                result.Add(parameter);
            }
        }

        private IEnumerable<string> GetParametersUsed(ParameterizedText text)
        {
            return text.Parts.Where(p => p.IsParameter).Select(p => p.ParameterName);
        }

        /// <summary>
        /// Yields one parameter row per argument, all tied to the same action path and iteration;
        /// the sequence is lazy and is enumerated by AddRange.
        /// </summary>
        private IEnumerable<TestResultParameterModel> GetParametersForActionResult(string actionPath, int iterationId, IDictionary<string, string> innerResultInvocationArguments)
        {
            foreach (var invocationArgument in innerResultInvocationArguments)
            {
                yield return new TestResultParameterModel()
                {
                    ActionPath = actionPath,
                    IterationId = iterationId,
                    ParameterName = invocationArgument.Key,
                    Value = invocationArgument.Value
                };
            }
        }

        /// <summary>
        /// Marks the result as a rerun group, recording its attempt in the "AttemptId" custom field
        /// with 0 when unknown, or otherwise as data driven. It then builds the sub-result tree.
        /// </summary>
        private void CreateSubResults(LocalTestResult localTestResult, ExtendedTestCaseResult testCaseResult)
        {
            var result = testCaseResult.TestCaseResult;
            if (localTestResult.IsReRun)
            {
                result.ResultGroupType = ResultGroupType.Rerun;
                SetCustomField(result, "AttemptId", localTestResult.Attempt ?? default(int));
            }
            else
            {
                result.ResultGroupType = ResultGroupType.DataDriven;
            }

            // One counter is shared across the whole tree through ref, so local ids are unique and
            // assigned in pre-order. For example, A with children B and C, then D, gives A=1, B=2,
            // C=3, D=4. These ids are replaced by the server's non-zero ids after upload.
            var idCounter = 0;

            result.SubResults ??= new List<TestSubResult>();
            foreach (var innerResult in localTestResult.InnerResults)
            {
                CreateSubResult(localTestResult.IsReRun, innerResult, result.SubResults, testCaseResult, ref idCounter);
            }
        }

        /// <summary>
        /// isReRun comes from the parent and decides whether this sub-result gets a SequenceId and
        /// AttemptId. The sub-result's own IsReRun decides the group type of its children.
        /// </summary>
        private void CreateSubResult(bool isReRun, LocalTestResult localTestResult, List<TestSubResult> testSubResults, ExtendedTestCaseResult testCaseResult, ref int idCounter)
        {
            var subResult = new TestSubResult
            {
                #pragma warning disable CS0618
                Id = ++idCounter,
                Outcome = localTestResult.Outcome.ToAzureDevOpsOutcome().ToString(),
                ErrorMessage = localTestResult.ErrorMessage,
                StackTrace = localTestResult.ErrorStackTrace,
                StartedDate = localTestResult.StartTime?.UtcDateTime ?? default(DateTime),
                CompletedDate = localTestResult.EndTime?.UtcDateTime ?? default(DateTime),
                ComputerName = localTestResult.ComputerName,
                DurationInMs = localTestResult.Duration == null ? 0 : (long) localTestResult.Duration.Value.TotalMilliseconds,
                DisplayName = localTestResult.GetName()
            };

            var result = subResult;
            if (isReRun)
            {
                var attempt = localTestResult.Attempt ?? default(int);
                result.SequenceId = attempt;
                SetCustomField(result, "AttemptId", attempt);
            }

            testSubResults.Add(result);
            // Attachments of every sub-result at every depth are queued with the sub-result as
            // their target.
            RegisterInnerResultAttachments(testCaseResult, localTestResult, result);
            if (localTestResult.InnerResults.Any())
            {
                if (localTestResult.IsReRun)
                {
                    result.ResultGroupType = ResultGroupType.Rerun;
                    // Setting AttemptId again is harmless, because SetCustomFieldInternal
                    // overwrites an existing field instead of adding a duplicate.
                    SetCustomField(result, "AttemptId", localTestResult.Attempt ?? default(int));
                }
                else
                {
                    result.ResultGroupType = ResultGroupType.DataDriven;
                }

                result.SubResults ??= new List<TestSubResult>();
                foreach (var innerResult in localTestResult.InnerResults)
                {
                    CreateSubResult(localTestResult.IsReRun, innerResult, result.SubResults, testCaseResult, ref idCounter);
                }
                #pragma warning restore CS0618
            }
        }

        private void SetCustomField(TestCaseResult result, string fieldName, object value)
        {
            result.CustomFields ??= new List<CustomTestField>();
            SetCustomFieldInternal(result.CustomFields, fieldName, value);
        }

        private void SetCustomField(TestSubResult result, string fieldName, object value)
        {
            result.CustomFields ??= new List<CustomTestField>();
            SetCustomFieldInternal(result.CustomFields, fieldName, value);
        }

        /// <summary>
        /// Upsert by exact field name: an existing entry gets the new value, otherwise a new field
        /// is appended.
        /// </summary>
        private void SetCustomFieldInternal(List<CustomTestField> customFields, string fieldName, object value)
        {
            var customField = customFields.FirstOrDefault(f => f.FieldName == fieldName);
            if (customField != null)
            {
                customField.Value = value;
            }
            else
            {
                customFields.Add(new CustomTestField()
                {
                    FieldName = fieldName,
                    Value = value
                });
            }
        }

        /// <summary>
        /// Delegates to the shared helper with a Markdown line-break separator, so this text
        /// matches the ";  \n" join used in ProcessInnerResults.
        /// </summary>
        private string GetInnerResultComment(LocalTestResult localTestResult)
        {
            return InnerResultUtils.GetInnerResultComment(localTestResult, "  \n", 10);
        }

        /// <summary>
        /// Moves the given run back to the NotStarted state; only the state is supplied in the
        /// update.
        /// </summary>
        public void DisableSourceTestRun(int sourceTestRunId)
        {
            var updateModel = new RunUpdateModel("", "", "", "NotStarted", "");
            _testManagementHttpClient.UpdateTestRun(updateModel, _settings.RemoteProjectName, sourceTestRunId);
        }
    }
}
