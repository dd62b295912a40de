/*
 * Publishes locally collected test results to Azure DevOps Test Management as one test run.
 * CreateTestRun drives the whole sequence: create the run, then build one result per test point.
 * Each result carries its iterations, step-level action results, parameters, optional nested
 * sub-results and pending attachments. The results are added and then updated with ids and
 * attachments, run-level files are uploaded, and finally the run is marked Completed. The HTTP
 * client is resolved once in the constructor and shared by every upload. Attachments are collected
 * in memory while results are built and are only sent after the server has assigned result and
 * sub-result ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using TestOutcome = BelroDor.AzureDevOps.PublishTestResults.TestOutcome;
using TestRunType = BelroDor.AzureDevOps.Configuration.TestRunType;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TfsTestRunManager
    {
        /// <summary>
        /// Two trailing spaces before the newline make a Markdown hard line break, so joined
        /// inner-result summaries render on separate lines in the comment.
        /// </summary>
        private const string MarkdownLineBreak = "  \n";
        /// <summary>
        /// Used by AddErrorMessage both before each original line break and between appended
        /// messages.
        /// </summary>
        private const string StepErrorMessageLineSeparator = " / ";

        private readonly BelroDorTracer _tracer;
        private readonly SyncSettings _settings;
        private readonly ITfsServiceProvider _tfsServiceProvider;
        private readonly ITestManagementHttpClient _testManagementHttpClient;

        /// <summary>
        /// Tokens that PrepareComment replaces in run and result comments with the created run's Id
        /// and WebAccessUrl.
        /// </summary>
        internal const string TestRunIdPlaceholder = "{testrun-id}";
        internal const string TestRunUrlPlaceholder = "{testrun-url}";

        /// <summary>
        /// The test management client is fetched once here and reused for every call this instance
        /// makes.
        /// </summary>
        public TfsTestRunManager(BelroDorTracer tracer, SyncSettings settings, ITfsServiceProvider tfsServiceProvider)
        {
            _tracer = tracer;
            _settings = settings;
            _tfsServiceProvider = tfsServiceProvider;
            _testManagementHttpClient = tfsServiceProvider.GetTestManagementHttpClient();
        }

        /// <summary>
        /// The run has to exist before results can be added, because results, attachments and the
        /// final update all address it by testRun.Id. The order is therefore fixed: create, add
        /// results (with their attachments), upload run files, then set state to Completed. Each
        /// dictionary entry of resultsByTestPointId becomes exactly one test case result.
        /// </summary>
        public TestRun CreateTestRun(int testPlanId, RunCreateSettings runCreateSettings, Dictionary<TestPointDetails, TestCaseResultDetails> resultsByTestPointId, Dictionary<string, string> attachmentsWithType)
        {
            // The null-conditional compare treats a missing reference the same as a disabled one,
            // so later branches can dereference it only when the flag is true.
            var isBuildPipelineReferenceEnabled = runCreateSettings.BuildPipelineReference?.IsEnabled() == true;
            var isReleasePipelineReferenceEnabled = runCreateSettings.ReleasePipelineReference?.IsEnabled() == true;
            
            // Resolved once and reused as RunBy and Owner of every result, so all results carry
            // the same identity as the run.
            var runBy = GetRunBy(runCreateSettings, isBuildPipelineReferenceEnabled, isReleasePipelineReferenceEnabled);

            // With build reference disabled the build fields fall back to empty strings and
            // buildId 0; with release reference disabled both release URIs are null.
            var newRun = new RunCreateModel(
                name: runCreateSettings.RunName,
                buildPlatform: isBuildPipelineReferenceEnabled
                    ? runCreateSettings.BuildPipelineReference.BuildPlatform ?? ""
                    : "",
                buildFlavor: isBuildPipelineReferenceEnabled
                    ? runCreateSettings.BuildPipelineReference.BuildFlavor ?? ""
                    : "",
                plan: new ShallowReference(testPlanId.ToString()),
                buildId: isBuildPipelineReferenceEnabled
                    ? runCreateSettings.BuildPipelineReference.BuildId.GetValueOrDefault()
                    : 0,
                isAutomated: runCreateSettings.RunType == TestRunType.Automated,
                comment: PrepareComment(runCreateSettings.RunComment),
                startedDate: GetTestRunDate(runCreateSettings.StartedDate),
                releaseUri: isReleasePipelineReferenceEnabled
                    ? runCreateSettings.ReleasePipelineReference.ReleaseUri
                    : null,
                releaseEnvironmentUri: isReleasePipelineReferenceEnabled
                    ? runCreateSettings.ReleasePipelineReference.ReleaseEnvironmentUri
                    : null,
                runBy: runBy);

            // Null unless the build reference is enabled and names at least one job, phase or
            // stage.
            newRun.PipelineReference = CreateBuildPipelineReference(runCreateSettings.BuildPipelineReference);

            var testRun = _testManagementHttpClient.CreateTestRun(newRun, _settings.TeamProjectName);

            // Resolved against the created run, so every result comment can contain the real run
            // id and URL.
            var testResultComment = PrepareComment(runCreateSettings.TestResultComment, testRun);
            // ToArray materializes the results once; AddTestResults relies on their order matching
            // the server's response.
            var results = resultsByTestPointId
                .Select(pair => CreateTestCaseResult(pair.Value, pair.Key, runCreateSettings.CreateSubResults,
                    testResultComment, runBy, runCreateSettings.UseExpectedResultForThenSteps,
                    runCreateSettings.TestConfiguration)).ToArray();
            AddTestResults(results, testRun);

            // Run-level files: the key is a file path on disk, the value is passed through as the
            // attachment type. They are uploaded after the results, each one independently through
            // HandleAttachmentErrors.
            foreach (var attachment in attachmentsWithType)
            {
                CreateAttachment(attachment.Key, attachment.Value, testRun.Id);
            }

            // The completion update re-sends the run comment, this time with the placeholders
            // filled from the created run.
            var runCompleteUpdate = new RunUpdateModel(
                completedDate: GetTestRunDate(runCreateSettings.CompletedDate),
                state: "Completed",
                comment: PrepareComment(runCreateSettings.RunComment, testRun));
            return _testManagementHttpClient.UpdateTestRun(runCompleteUpdate, _settings.TeamProjectName, testRun.Id);
        }

        /// <summary>
        /// Null or empty input yields "" rather than null. Without a run, both placeholders are
        /// replaced by empty strings.
        /// </summary>
        private string PrepareComment(string comment, TestRun? testRun = null)
        {
            if(string.IsNullOrEmpty(comment)) return "";

            return comment
                .Replace(TestRunIdPlaceholder, testRun?.Id.ToString() ?? "")
                .Replace(TestRunUrlPlaceholder, testRun?.WebAccessUrl ?? "");
        }

        /// <summary>
        /// Precedence rises through the checks: the connection's authorized identity, then the
        /// build's requested-for id, then the release's requested-for id. So when both pipeline
        /// references are enabled and carry ids, the release one wins. The result is null only when
        /// no identity is authorized and neither reference supplies one.
        /// </summary>
        private IdentityRef? GetRunBy(RunCreateSettings runCreateSettings, bool isBuildPipelineReferenceEnabled, bool isReleasePipelineReferenceEnabled)
        {
            IdentityRef? runBy = _tfsServiceProvider.AsAdoConnection().AuthorizedIdentity != null
                ? new IdentityRef { Id = _tfsServiceProvider.AsAdoConnection().AuthorizedIdentity!.Id.ToString() }
                : null;

            if (isBuildPipelineReferenceEnabled &&
                runCreateSettings.BuildPipelineReference!.RequestedForId != null)
            {
                runBy = new IdentityRef { Id = runCreateSettings.BuildPipelineReference!.RequestedForId };
            }

            if (isReleasePipelineReferenceEnabled &&
                runCreateSettings.ReleasePipelineReference!.RequestedForId != null)
            {
                runBy = new IdentityRef { Id = runCreateSettings.ReleasePipelineReference!.RequestedForId };
            }

            return runBy;
        }

        /// <summary>
        /// Produces the run's pipeline reference only when a job, phase or stage name is present. A
        /// reference holding just a pipeline id is discarded as null.
        /// </summary>
        private PipelineReference? CreateBuildPipelineReference(BuildPipelineReferenceConfiguration? pipelineReference)
        {
            // Covers both a null configuration and a disabled one.
            if (pipelineReference?.IsEnabled() != true)
            {
                return null;
            }

            var nestedReferenceNameSet = false;
            // A missing BuildId becomes pipeline id 0.
            var pipelineReferenceModel = new PipelineReference
            {
                PipelineId = pipelineReference!.BuildId!.GetValueOrDefault()
            };
            if (!string.IsNullOrEmpty(pipelineReference.JobName))
            {
                nestedReferenceNameSet = true;
                pipelineReferenceModel.JobReference = new JobReference
                {
                    JobName = pipelineReference.JobName,
                    Attempt = pipelineReference.JobAttempt.GetValueOrDefault()
                };
            }

            if (!string.IsNullOrEmpty(pipelineReference.PhaseName))
            {
                nestedReferenceNameSet = true;
                pipelineReferenceModel.PhaseReference = new PhaseReference
                {
                    PhaseName = pipelineReference.PhaseName,
                    Attempt = pipelineReference.PhaseAttempt.GetValueOrDefault()
                };
            }

            if (!string.IsNullOrEmpty(pipelineReference.StageName))
            {
                nestedReferenceNameSet = true;
                pipelineReferenceModel.StageReference = new StageReference
                {
                    StageName = pipelineReference.StageName,
                    Attempt = pipelineReference.StageAttempt.GetValueOrDefault()
                };
            }

            // Every nested name was empty, so the built model is dropped.
            if (!nestedReferenceNameSet)
            {
                return null;
            }

            return pipelineReferenceModel;
        }

        /// <summary>
        /// Null stays null so the run field is left unset.
        /// </summary>
        private string? GetTestRunDate(DateTime? dateTime)
        {
            if (dateTime == null)
            {
                return null;
            }

            // ToUniversalTime treats an Unspecified Kind as local time. The "s" format then gives
            // yyyy-MM-ddTHH:mm:ss with no offset suffix, so the UTC conversion is what makes the
            // value unambiguous.
            var utcDateTime = dateTime.GetValueOrDefault().ToUniversalTime();
            return utcDateTime.ToString("s");
        }

        /// <summary>
        /// Two round trips. The first adds the results and receives server ids. The result list
        /// from that call is then patched and used to upload attachments. The same list is sent
        /// back with UpdateTestResults.
        /// </summary>
        private void AddTestResults(IEnumerable<ExtendedTestCaseResult> results, TestRun testRun)
        {
            // Kept as an array so submitted results can be matched to the server's response by
            // index.
            var resultArray = results.ToArray();
            _tracer.LogVerbose($"Adding {resultArray.Length} test case results");
            // Only the plain TestCaseResult objects are sent. Iteration details and attachments
            // stay on the ExtendedTestCaseResult wrappers until the update below.
            var result = _testManagementHttpClient.AddTestResultsToTestRun(resultArray.Select(r => r.TestCaseResult).ToArray(), _settings.TeamProjectName, testRun.Id);

            for (var i = 0; i < result.Count; i++)
            {
                var testCaseResult = result[i];
                // The comment is cleared, and the durations, dates and iteration details are copied
                // back from the submitted result. The sub-results are emptied after their ids are
                // mapped, before this list is sent back with UpdateTestResults.
                testCaseResult.Comment = "";
                testCaseResult.State = "Completed";

                // Pairing is purely positional; ElementAtOrDefault yields null when the response
                // is longer than the submission, and then that returned result is only cleared and
                // marked Completed.
                var originalResult = resultArray.ElementAtOrDefault(i);
                if (originalResult != null)
                {
                    testCaseResult.DurationInMs = originalResult.TestCaseResult.DurationInMs;
                    testCaseResult.StartedDate = originalResult.TestCaseResult.StartedDate;
                    testCaseResult.CompletedDate = originalResult.TestCaseResult.CompletedDate;
                    if (originalResult.IterationDetails != null) testCaseResult.IterationDetails = originalResult.IterationDetails;

                    // Must run before CreateAttachments. Sub-result attachments are uploaded
                    // against the Id stored on the locally built TestSubResult objects, which this
                    // step overwrites with the server's ids.
                    GetSubResultIds(testCaseResult, originalResult.TestCaseResult);
                    // Uploaded between the add and the update calls, because it needs the
                    // server-assigned testCaseResult.Id and iteration ids.
                    CreateAttachments(testCaseResult, originalResult, testRun);
                }

                // Sub-results are emptied only after their ids were mapped and their attachments
                // uploaded above.
                testCaseResult.SubResults?.Clear();
            }

            _testManagementHttpClient.UpdateTestResults(result.ToArray(), _settings.TeamProjectName, testRun.Id);
        }

        /// <summary>
        /// Does nothing unless both the returned and the submitted result have sub-result lists.
        /// </summary>
        private void GetSubResultIds(TestCaseResult testCaseResult, TestCaseResult originalTestCaseResult)
        {
            if (testCaseResult.SubResults == null || originalTestCaseResult.SubResults == null)
            {
                return;
            }

            // Zip pairs sub-results by position and stops at the shorter list, so extra entries on
            // either side are left untouched.
            GetSubResultIdsInternal(
                testCaseResult.SubResults.Zip(originalTestCaseResult.SubResults, static (r, or) => (r, or)));
        }

        /// <summary>
        /// Walks both sub-result trees in parallel, level by level, copying each server id onto the
        /// matching local object.
        /// </summary>
        private static void GetSubResultIdsInternal(IEnumerable<(TestSubResult r, TestSubResult or)> subResults)
        {
            foreach (var (r, or) in subResults)
            {
                // A default (zero) id from the server leaves the locally numbered id in place.
                if (r.Id != default)
                {
                    or.Id = r.Id;
                }

                if (r.SubResults != null && or.SubResults != null)
                {
                    GetSubResultIdsInternal(r.SubResults.Zip(or.SubResults, static (sr, sor) => (sr, sor)));
                }
            }
        }

        /// <summary>
        /// Text such as captured console output is UTF-8 encoded and Base64 wrapped, because the
        /// request model carries its content as a Base64 stream.
        /// </summary>
        private static TestAttachmentRequestModel CreateTestAttachmentRequestModelFromString(string fileName, string stringContent)
        {
            var contentBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(stringContent));
            return CreateTestAttachmentRequestModelFromBase64Content(fileName, contentBase64);
        }

        /// <summary>
        /// Every per-result attachment built here uses the "GeneralAttachment" type; only run-level
        /// files take a caller-supplied type.
        /// </summary>
        private static TestAttachmentRequestModel
            CreateTestAttachmentRequestModelFromBase64Content(string fileName, string base64Stream)
        {
            return new TestAttachmentRequestModel
            {
                AttachmentType = "GeneralAttachment",
                FileName = fileName,
                Stream = base64Stream
            };
        }

        /// <summary>
        /// Uploads the attachments collected while the result was built. Each pair's target object
        /// decides whether it lands on a sub-result, an iteration, or the result itself.
        /// </summary>
        private void CreateAttachments(TestCaseResult testCaseResult, ExtendedTestCaseResult originalResult,
            TestRun testRun)
        {
            foreach (var attachmentPair in originalResult.Attachments)
            {
                // An iteration is used as target only when the result has more than one iteration
                // or is grouped as DataDriven. With a single plain iteration, attachments aimed at
                // it go to the result level instead.
                var iterationDetails = originalResult.IterationDetails.Count > 1
                                       || originalResult.TestCaseResult.ResultGroupType ==
                                       ResultGroupType.DataDriven
                    ? attachmentPair.target as TestIterationDetailsModel
                    : null;
                // A target that is a TestSubResult makes the iteration cast above null, so
                // sub-result routing takes over.
                var subResult = attachmentPair.target as TestSubResult;
                CreateTestResultAttachment(attachmentPair.attachment, testRun, testCaseResult, iterationDetails,
                    subResult);
            }
        }

        /// <summary>
        /// Routing priority is sub-result, then iteration, then the result itself. Failures are
        /// handled per attachment, so one failed upload does not stop the rest.
        /// </summary>
        private void CreateTestResultAttachment(TestAttachmentRequestModel attachment, TestRun testRun,
            TestCaseResult testCaseResult, TestIterationDetailsModel? targetIteration, TestSubResult? targetSubResult)
        {
            HandleAttachmentErrors(attachment, attachmentModel =>
            {
                if (targetSubResult != null)
                {
                    _testManagementHttpClient.CreateTestSubResultAttachment(attachmentModel, _settings.TeamProjectName,
                        testRun.Id,
                        testCaseResult.Id, targetSubResult.Id);
                }
                else if (targetIteration != null)
                {
                    _testManagementHttpClient.CreateTestIterationResultAttachment(attachmentModel,
                        _settings.TeamProjectName, testRun.Id,
                        testCaseResult.Id, targetIteration.Id);
                }
                else
                {
                    _testManagementHttpClient.CreateTestResultAttachment(attachmentModel, _settings.TeamProjectName,
                        testRun.Id, testCaseResult.Id);
                }
            });
        }

        /// <summary>
        /// Reads the whole file into memory and Base64 encodes it. The comment is derived from the
        /// extension, e.g. "report.html" gives "HTML File"; a file without an extension gives "
        /// File".
        /// </summary>
        private void CreateAttachment(string filePath, string attachmentType, int testRunId)
        {
            var attachment = new TestAttachmentRequestModel(
                stream: Convert.ToBase64String(File.ReadAllBytes(filePath)),
                fileName: Path.GetFileName(filePath),
                comment: $"{Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant()} File",
                attachmentType: attachmentType
            );
            HandleAttachmentErrors(attachment, attachment =>
                _testManagementHttpClient.CreateTestRunAttachment(attachment, _settings.TeamProjectName, testRunId));
        }

        /// <summary>
        /// Only service response errors are caught; any other exception from the upload propagates
        /// to the caller. On a caught error a warning is traced and a small text file explaining
        /// the failure is uploaded through the same delegate, so it lands on the same target.
        /// </summary>
        private void HandleAttachmentErrors(TestAttachmentRequestModel attachment,
            Action<TestAttachmentRequestModel> uploadAttachment)
        {
            // The placeholder keeps the original name with ".txt" appended, e.g. "trace.zip"
            // becomes "trace.zip.txt", and keeps the original comment.
            TestAttachmentRequestModel CreatePlaceholderAttachment(TestAttachmentRequestModel originalAttachment,
                string errorMessage)
            {
                var content = $"The original attachment '{originalAttachment.FileName}' could not be uploaded. Please check the pipeline artifacts for the file." +
                              $"{Environment.NewLine}Error: {errorMessage}";
                return new TestAttachmentRequestModel(
                    stream: Convert.ToBase64String(Encoding.UTF8.GetBytes(content)),
                    fileName: originalAttachment.FileName + ".txt",
                    comment: originalAttachment.Comment,
                    attachmentType: "GeneralAttachment"
                );
            }

            try
            {
                uploadAttachment(attachment);
            }
            catch (Exception e) when (e.AsVssServiceResponseException() != null)
            {
                // The filter above already proved this is non-null.
                var vssServiceResponseException = e.AsVssServiceResponseException()!;
                var errorMessage = e.Message;
                // For an HTTP 413 response the server text is replaced by a fixed size message,
                // which is then used for both the warning and the placeholder content.
                if (vssServiceResponseException.HttpStatusCode == HttpStatusCode.RequestEntityTooLarge)
                {
                    errorMessage = "The attached file is too large. Files with size over 100 MB cannot be attached.";
                }

                // The exception object is attached to the warning only at Verbose output level or
                // higher.
                var verboseException = _settings.OutputLevel >= OutputLevel.Verbose ? e : null;
                _tracer.TraceWarning($"Unable to upload test result attachment '{attachment.FileName}'. {errorMessage}",
                    verboseException);

                // A second failure, of any kind, is logged verbosely and swallowed, so the upload
                // of the remaining attachments continues.
                try
                {
                    uploadAttachment(CreatePlaceholderAttachment(attachment, errorMessage));
                }
                catch (Exception e2)
                {
                    _tracer.LogVerbose("Unable to upload test result attachment placeholder.", e2);
                    // ignore error
                }
            }
        }

        /// <summary>
        /// Builds one result for a test point. Outcome, times, duration and error details come from
        /// the local result. Test case, point, revision, title and automation fields come from the
        /// test point, and RunBy and Owner both come from the run identity.
        /// </summary>
        private ExtendedTestCaseResult CreateTestCaseResult(TestCaseResultDetails testCaseResultDetails,
            TestPointDetails testPoint, bool createSubResults, string testResultComment,
            IdentityRef? testRunLastUpdatedBy, bool useExpectedResultForThenSteps, TestRunConfiguration testConfiguration)
        {
            var localResult = testCaseResultDetails.Result;
            // Missing start or end times become default(DateTime) and a missing duration becomes
            // 0.
            var testCaseResult = new TestCaseResult
            {
                Outcome = ToAzureDevOpsOutcome(localResult.Outcome).ToString(),
                State = "Completed",
                ErrorMessage = localResult.ErrorMessage,
                StackTrace = localResult.ErrorStackTrace,
                StartedDate = localResult.StartTime.GetValueOrDefault(),
                CompletedDate = localResult.EndTime.GetValueOrDefault(),
                ComputerName = localResult.ComputerName,
                DurationInMs = localResult.Duration?.TotalMilliseconds ?? 0L,
                Comment = testResultComment,
                RunBy = testRunLastUpdatedBy,
                Owner = testRunLastUpdatedBy,

                Configuration = new ShallowReference(id: testConfiguration.Id.ToString(), name: "", url: ""),
                TestPoint = new ShallowReference(testPoint.PointId.ToString(), name: "", url: ""),
                TestCase = new ShallowReference(testPoint.TestCaseId.ToString(), name: "", url: ""),
                TestCaseRevision = testPoint.TestCaseRevision,
                TestCaseTitle = testPoint.TestCaseTitle,
                AutomatedTestStorage = testPoint.AutomationSettings?.AutomatedStorage,
                AutomatedTestName = testPoint.AutomationSettings?.AutomatedTestName,
                AutomatedTestType = testPoint.AutomationSettings?.AutomatedTestType
            };

            // Wraps the API result with the iteration details and pending attachments that
            // AddTestResults consumes later.
            var result = new ExtendedTestCaseResult
            {
                TestCaseResult = testCaseResult
            };

            // A result with inner results gets one iteration per leaf inner result; otherwise the
            // result itself becomes the single iteration.
            if (localResult.InnerResults.Any())
            {
                ProcessInnerResults(testCaseResultDetails, createSubResults, result, useExpectedResultForThenSteps,
                    testPoint);
            }
            else
            {
                // true marks a single iteration, so its attachment names get no iteration suffix.
                CreateIterationDetails(testCaseResultDetails, result, localResult, useExpectedResultForThenSteps, true,
                    testPoint);
            }

            return result;
        }

        /// <summary>
        /// Sub-results are optional, while iteration details and the outcome summary comment are
        /// always produced for inner results.
        /// </summary>
        private void ProcessInnerResults(TestCaseResultDetails testCaseResultDetails, bool createSubResults,
            ExtendedTestCaseResult result, bool useExpectedResultForThenSteps, TestPointDetails testPointDetails)
        {
            if (createSubResults)
            {
                CreateSubResults(testCaseResultDetails.Result, result);
            }

            CreateIterationDetailsForInnerResults(testCaseResultDetails, result, useExpectedResultForThenSteps,
                testPointDetails);

            // The summary is appended after the existing result comment, separated by ";" and a
            // Markdown line break; with no existing comment it stands alone.
            string innerResultComment = GetInnerResultComment(testCaseResultDetails.Result);
            result.TestCaseResult.Comment = string.IsNullOrEmpty(result.TestCaseResult.Comment)
                ? innerResultComment
                : result.TestCaseResult.Comment + ";" + MarkdownLineBreak + innerResultComment;
        }

        /// <summary>
        /// Only leaf inner results become iterations, so nested groupings flatten into one
        /// sequential iteration list.
        /// </summary>
        private void CreateIterationDetailsForInnerResults(TestCaseResultDetails testCaseResultDetails,
            ExtendedTestCaseResult result, bool useExpectedResultForThenSteps, TestPointDetails testPointDetails)
        {
            foreach (var innerResult in testCaseResultDetails.Result.GetFlattenLeafInnerResults())
            {
                CreateIterationDetails(testCaseResultDetails, result, innerResult, useExpectedResultForThenSteps,
                    false, testPointDetails);
            }
        }

        /// <summary>
        /// Creates one iteration, numbers it, fills its action results and parameters, and
        /// registers its console output and attachments against it.
        /// </summary>
        private void CreateIterationDetails(TestCaseResultDetails testCaseResultDetails, ExtendedTestCaseResult result,
            TestRunTestResult innerResult, bool useExpectedResultForThenSteps, bool isSingleIteration,
            TestPointDetails testPointDetails)
        {
            // Iteration ids are 1-based and follow the order of creation: the third iteration
            // added gets id 3.
            var iterationId = result.IterationDetails.Count + 1;
            // The duration is milliseconds times 10000, e.g. 1.5 ms becomes 15000; a missing
            // duration becomes 0.
            var iterationDetailsModel = new TestIterationDetailsModel
            {
                Id = iterationId,
                Outcome = ToAzureDevOpsOutcome(innerResult.Outcome).ToString(),
                ErrorMessage = innerResult.ErrorMessage,
                StartedDate = innerResult.StartTime.GetValueOrDefault(),
                CompletedDate = innerResult.EndTime.GetValueOrDefault(),
                DurationInMs = innerResult.Duration?.TotalMilliseconds * 10000 ?? 0L,
                ActionResults = new List<TestActionResultModel>(),
                Parameters = new List<TestResultParameterModel>()
            };

            // The comment grows line by line: name, then optional parameters as "key: value"
            // pairs, then an optional error message.
            iterationDetailsModel.Comment = "Iteration Name: " + innerResult.Name;

            if (innerResult.HasDataRow)
            {
                var parameterStr = string.Join(", ", innerResult.DataRow.Select(dr => $"{dr.Key}: {dr.Value}"));
                iterationDetailsModel.Comment += Environment.NewLine + $"Parameters: {parameterStr}";
            }

            if (innerResult.ErrorMessage != null)
            {
                iterationDetailsModel.Comment += Environment.NewLine + "Error message: " + innerResult.ErrorMessage;
            }

            // Runs before the iteration is added to the result, so the iteration is complete when
            // registered.
            AddActionResults(iterationDetailsModel, innerResult, iterationId, testCaseResultDetails,
                useExpectedResultForThenSteps, testPointDetails, result);

            result.IterationDetails.Add(iterationDetailsModel);

            // With several iterations the file names are made distinct, e.g.
            // "Standard_Console_Output_Iteration2.log".
            var fileNameSuffix = isSingleIteration ? "" : $"_Iteration{iterationDetailsModel.Id}";
            RegisterInnerResultAttachments(result, innerResult, iterationDetailsModel, fileNameSuffix);
        }

        /// <summary>
        /// Queues attachments rather than uploading them, since no server ids exist yet. The target
        /// is either an iteration model or a sub-result, and CreateAttachments later routes on its
        /// type.
        /// </summary>
        private void RegisterInnerResultAttachments(ExtendedTestCaseResult testCaseResult,
            TestRunTestResult resultModel, object target, string attachmentNameSuffix = "")
        {
            // Whitespace-only output produces no log file.
            if (!string.IsNullOrWhiteSpace(resultModel.StdOut))
            {
                testCaseResult.Attachments.Add((target,
                    CreateTestAttachmentRequestModelFromString($"Standard_Console_Output{attachmentNameSuffix}.log",
                        resultModel.StdOut)));
            }

            if (!string.IsNullOrWhiteSpace(resultModel.StdErr))
            {
                testCaseResult.Attachments.Add((target,
                    CreateTestAttachmentRequestModelFromString($"Standard_Console_Error{attachmentNameSuffix}.log",
                        resultModel.StdErr)));
            }

            // Prebuilt attachments already hold Base64 content and are queued under their own file
            // names, without the suffix.
            if (resultModel.Attachments != null && resultModel.Attachments.Any())
            {
                testCaseResult.Attachments.AddRange(resultModel.Attachments.Select(a =>
                    (target, CreateTestAttachmentRequestModelFromBase64Content(a.FileName, a.Base64Content))));
            }
        }

        /// <summary>
        /// Uses the zero-based action position, so an attachment on the third action result becomes
        /// "step3_&lt;name&gt;".
        /// </summary>
        private string GetStepAttachmentFileName(string fileName, TestActionResult testActionResultModel)
        {
            return $"step{testActionResultModel.TestCaseStepIndex + 1}_{fileName}";
        }

        /// <summary>
        /// Fills an iteration's action results in two passes. First it adds one placeholder action
        /// per ignored step, then one action per source scenario step, except that Then steps may
        /// be merged into the step before them. Step outcomes, timings, messages, attachments and
        /// parameters are layered onto the action each step maps to.
        /// </summary>
        internal void AddActionResults(TestIterationDetailsModel iterationDetailsModel, TestRunTestResult innerResult,
            int iterationId, TestCaseResultDetails testCaseResultDetails, bool useExpectedResultForThenSteps,
            TestPointDetails testPointDetails, ExtendedTestCaseResult extendedTestCaseResult)
        {
            // The test case's own actions supply the action ids when available, so results line up
            // with the work item's steps by position.
            var loadedTestSteps = testPointDetails.GetTestActions();
            // Ignored steps
            for (int i = 0; i < testCaseResultDetails.IgnoredTestCaseStepsCount; i++)
            {
                // Ignored steps get an action with no scenario index and keep the Unspecified
                // outcome, except the parameter list step.
                var testActionResultModel = CreateTestActionResultModel(iterationDetailsModel, iterationId,
                    GetNextActionId(iterationDetailsModel, loadedTestSteps), null);

                // The parameter list step is marked Passed and receives every data row value as a
                // parameter of its action.
                if (i == testCaseResultDetails.ParameterListStepIndex)
                {
                    testActionResultModel.ActionResultModel.Outcome = AzureDevOpsTestOutcome.Passed.ToString();
                    if (innerResult.HasDataRow)
                    {
                        iterationDetailsModel.Parameters.AddRange(GetParametersForActionResult(
                            testActionResultModel.ActionResultModel.ActionPath!, iterationId, innerResult.DataRow));
                    }
                }
            }

            // Source steps
            var testCaseStepIndex = -1;
            // Holds the last non-Then step's action so a following Then step can be folded into
            // it.
            TestActionResult? lastTestStepResult = null;
            foreach (var sourceTestStep in testCaseResultDetails.LocalTestCaseSource.TestSteps)
            {
                testCaseStepIndex++;
                
                TestActionResult testActionResultModel;
                // With the option on, Given, When, Then, Then gives three actions. Given and When
                // get their own. The first Then reuses When's action and clears the holder. The
                // second Then finds the holder empty and gets a new action.
                if (useExpectedResultForThenSteps && lastTestStepResult != null)
                {
                    if (sourceTestStep.IsThenStep == true)
                    {
                        testActionResultModel = lastTestStepResult;
                        lastTestStepResult = null;
                    }
                    else
                    {
                        testActionResultModel = CreateTestActionResultModel(iterationDetailsModel, iterationId,
                            GetNextActionId(iterationDetailsModel, loadedTestSteps), testCaseStepIndex);
                        lastTestStepResult = testActionResultModel;
                    }
                }
                else
                {
                    testActionResultModel = CreateTestActionResultModel(iterationDetailsModel, iterationId,
                        GetNextActionId(iterationDetailsModel, loadedTestSteps), testCaseStepIndex);
                    
                    // Then steps are never stored as merge targets, so two Then steps cannot share
                    // one action.
                    if (sourceTestStep.IsThenStep != true)
                    {
                        lastTestStepResult = testActionResultModel;
                    }
                }

                if (innerResult.HasStepResults)
                {
                    // Step results are matched by scenario step index, not by action, so a merged
                    // Then step's result lands on its predecessor's action; a missing entry is
                    // skipped.
                    var stepResult = innerResult.StepResults.ElementAtOrDefault(testCaseStepIndex);
                    if (stepResult != null)
                    {
                        // Unknown outcomes leave the action's outcome as it is.
                        if (stepResult.Outcome != TestOutcome.Unknown)
                        {
                            SetActionOutcome(testActionResultModel, stepResult.Outcome);
                        }

                        // An earlier start is kept, so a merged action starts when its first step
                        // started.
                        if (stepResult.StartTime != null)
                        {
                            testActionResultModel.ActionResultModel.StartedDate =
                                testActionResultModel.ActionResultModel.StartedDate == default
                                    ? stepResult.StartTime.Value
                                    : testActionResultModel.ActionResultModel.StartedDate;
                        }

                        // The completion date is overwritten, so a merged action ends with its
                        // last step.
                        if (stepResult.EndTime != null)
                        {
                            testActionResultModel.ActionResultModel.CompletedDate = stepResult.EndTime.Value;
                        }

                        if (stepResult.Duration != null)
                        {
                            // Durations accumulate across merged steps as milliseconds times
                            // 10000; a 2 ms step adds 20000.
                            testActionResultModel.ActionResultModel.DurationInMs +=
                                stepResult.Duration.Value.TotalMilliseconds * 10000;
                        }

                        // The step's own message is preferred, falling back to the iteration's
                        // message, and is only added for failed steps.
                        if (stepResult.Outcome == TestOutcome.Failed &&
                            (stepResult.ErrorMessage != null || innerResult.ErrorMessage != null))
                        {
                            AddErrorMessage(testActionResultModel.ActionResultModel,
                                "Error message: " + (stepResult.ErrorMessage ?? innerResult.ErrorMessage));
                        }

                        // Standard output is recorded in the action's error message text as well.
                        if (!string.IsNullOrEmpty(stepResult.StdOut))
                        {
                            AddErrorMessage(testActionResultModel.ActionResultModel, stepResult.StdOut);
                        }

                        if (stepResult.Attachments != null)
                        {
                            AddStepAttachments(stepResult, testActionResultModel,
                                extendedTestCaseResult, iterationDetailsModel);
                        }
                    }
                }

                if (innerResult.HasDataRow)
                {
                    var sourceDataRow = innerResult.DataRow;
                    // Parameters referenced by this step are looked up in the data row by source
                    // name and reported under their parameter name. Names absent from the row are
                    // dropped. A merged Then step adds its parameters to the shared action path.
                    var usedParameters = GetSourceParametersUsed(testCaseResultDetails.LocalTestCaseSource, sourceTestStep)
                        .Where(p => sourceDataRow.ContainsKey(p.SourceParameterName))
                        .ToDictionary(p => p.ParameterName, p => sourceDataRow[p.SourceParameterName]);
                    iterationDetailsModel.Parameters.AddRange(GetParametersForActionResult(
                        testActionResultModel.ActionResultModel.ActionPath!, iterationId,
                        usedParameters));
                }
            }
        }

        /// <summary>
        /// Keeps the current outcome when it is set, not Unspecified, and its TestOutcome value is
        /// less than or equal to the new one; otherwise takes the new outcome. So merged steps
        /// settle on the lowest enum value seen.
        /// </summary>
        private void SetActionOutcome(TestActionResult testActionResultModel, TestOutcome outcome)
        {
            var actionResultModel = testActionResultModel.ActionResultModel;
            // The stored string is parsed back by name into TestOutcome, so it has to be a name
            // that enum also defines.
            actionResultModel.Outcome = actionResultModel.Outcome != null &&
                                        actionResultModel.Outcome !=
                                        AzureDevOpsTestOutcome.Unspecified.ToString() &&
                                        (TestOutcome)Enum.Parse(typeof(TestOutcome),
                                            testActionResultModel.ActionResultModel.Outcome) <=
                                        outcome
                ? testActionResultModel.ActionResultModel.Outcome
                : outcome.ToString();
        }

        /// <summary>
        /// Each step attachment is named after its action and mentioned in the action's message. It
        /// is queued against the iteration, so it follows the same iteration-or-result routing as
        /// other iteration attachments.
        /// </summary>
        private void AddStepAttachments(TestRunTestStepResult stepResult, TestActionResult testActionResultModel,
            ExtendedTestCaseResult extendedTestCaseResult, TestIterationDetailsModel testIterationDetailsModel)
        {
            foreach (var attachment in stepResult.Attachments)
            {
                var fileName = GetStepAttachmentFileName(attachment.FileName, testActionResultModel);
                AddErrorMessage(testActionResultModel.ActionResultModel, "Attachment: " + fileName);

                extendedTestCaseResult.Attachments.Add((testIterationDetailsModel,
                    CreateTestAttachmentRequestModelFromBase64Content(fileName, attachment.Base64Content)));
            }
        }

        /// <summary>
        /// Messages are normalized so each original line break is preceded by the separator, e.g.
        /// "a\nb" becomes "a / \nb". A new message is appended after the separator and a newline.
        /// Blank messages are ignored.
        /// </summary>
        private void AddErrorMessage(TestActionResultModel testActionResultModel, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            var normalizedMessage = Regex.Replace(message.Trim(), @"(\r?\n)",
                m => StepErrorMessageLineSeparator + m.Value);

            if (string.IsNullOrEmpty(testActionResultModel.ErrorMessage))
            {
                testActionResultModel.ErrorMessage = normalizedMessage;
            }
            else
            {
                testActionResultModel.ErrorMessage +=
                    StepErrorMessageLineSeparator + Environment.NewLine + normalizedMessage;
            }
        }

        /// <summary>
        /// Takes the id of the work item action at the position the next action result will occupy.
        /// When there is no such action, the next id is one past the highest action path read as
        /// hex. For example, paths "00000001" and "0000000a" give 11, and an empty list gives 1.
        /// </summary>
        private int GetNextActionId(TestIterationDetailsModel iterationDetailsModel, ITestAction[]? loadedTestSteps)
        {
            var action = loadedTestSteps?.ElementAtOrDefault(iterationDetailsModel.ActionResults.Count);
            if (action == null)
            {
                if (!iterationDetailsModel.ActionResults.Any())
                {
                    return 1;
                }

                return iterationDetailsModel.ActionResults.Max(ar => int.Parse(ar.ActionPath!, System.Globalization.NumberStyles.HexNumber)) + 1;
            }

            return action.Id;
        }

        /// <summary>
        /// Action paths are the id as eight lowercase hex digits, e.g. 11 becomes "0000000b", which
        /// GetNextActionId parses back as hex.
        /// </summary>
        private TestActionResult CreateTestActionResultModel(TestIterationDetailsModel iterationDetailsModel,
            int iterationId, int actionId, int? localTestCaseStepIndex)
        {
            var actionResultModel = new TestActionResultModel
            {
                ActionPath = actionId.ToString("x8"),
                Outcome = AzureDevOpsTestOutcome.Unspecified.ToString(),
                IterationId = iterationId,
                Comment = ""
            };
            iterationDetailsModel.ActionResults.Add(actionResultModel);
            // The scenario step index passed in is stored as ScenarioStepIndex, and the position
            // in ActionResults becomes TestCaseStepIndex.
            return new TestActionResult(actionResultModel, localTestCaseStepIndex, iterationDetailsModel.ActionResults.Count - 1);
        }

        /// <summary>
        /// Collects parameter names from the step text, doc string and every table cell. The
        /// HashSet removes duplicates. Names are mapped to their definitions by exact string match,
        /// and names without a definition are dropped.
        /// </summary>
        private IEnumerable<TestCaseParameterDefinition> GetSourceParametersUsed(TestCaseSourceData testCaseSource,
            TestStepSourceData step)
        {
            var parameterDefinitions = testCaseSource.ParameterDefinitions.ToArray();
            var parameterNamesUsed = new HashSet<string>();

            if (step.Text != null) AddParameters(parameterNamesUsed, step.Text);
            if (step.DocStringArgument != null) AddParameters(parameterNamesUsed, step.DocStringArgument);
            if (step.TableArgument != null)
            {
                foreach (var row in step.TableArgument)
                {
                    foreach (var cell in row)
                    {
                        AddParameters(parameterNamesUsed, cell);
                    }
                }
            }

            return parameterNamesUsed.Select(pn => parameterDefinitions.FirstOrDefault(pv =>
                    pv.SourceParameterName.Equals(pn)))
                .Where(pv => pv != null)!;
        }

        /// <summary>
        /// Adds each parameter name referenced by the text; duplicates are absorbed by the set.
        /// </summary>
        private void AddParameters(HashSet<string> result, ParameterizedText text)
        {
            foreach (var parameterName in GetParametersUsed(text))
            {
                result.Add(parameterName);
            }
        }

        private IEnumerable<string> GetParametersUsed(ParameterizedText text)
        {
            return text.Parts
                .Where(p => p.IsParameter)
                .Select(p => p.ParameterName)!;
        }

        /// <summary>
        /// A lazy iterator producing one parameter entry per data row pair, all tied to the same
        /// action path and iteration; AddRange enumerates it at the call sites.
        /// </summary>
        private IEnumerable<TestResultParameterModel> GetParametersForActionResult(string actionPath, int iterationId,
            IDictionary<string, string> innerResultDataRow)
        {
            foreach (var dataRowPair in innerResultDataRow)
            {
                yield return new TestResultParameterModel
                {
                    ActionPath = actionPath,
                    IterationId = iterationId,
                    ParameterName = dataRowPair.Key,
                    Value = dataRowPair.Value
                };
            }
        }

        /// <summary>
        /// Builds the sub-result tree mirroring the inner results. A rerun becomes a Rerun group
        /// whose AttemptId custom field is set; anything else is a DataDriven group.
        /// </summary>
        private void CreateSubResults(TestRunTestResult localTestResult, ExtendedTestCaseResult testCaseResult)
        {
            var ExtendedTestCaseResult = testCaseResult.TestCaseResult;
            if (localTestResult.IsReRun)
            {
                ExtendedTestCaseResult.ResultGroupType = ResultGroupType.Rerun;
                SetCustomField(ExtendedTestCaseResult, "AttemptId", localTestResult.Attempt.GetValueOrDefault());
            }
            else
            {
                ExtendedTestCaseResult.ResultGroupType = ResultGroupType.DataDriven;
            }

            // Shared through ref across the whole recursion, so ids are unique within one result
            // and assigned depth-first. Two inner results where the first has two children give
            // ids 1, children 2 and 3, then 4. These are local ids that AddTestResults later
            // replaces with the server's.
            var idCounter = 0;
            if (ExtendedTestCaseResult.SubResults == null)
            {
                ExtendedTestCaseResult.SubResults = new List<TestSubResult>();
            }

            foreach (var innerResult in localTestResult.InnerResults)
            {
                CreateSubResult(localTestResult.IsReRun, innerResult, ExtendedTestCaseResult.SubResults, testCaseResult, ref idCounter);
            }
        }

        /// <summary>
        /// isReRun is the parent's flag, so a child of a rerun group takes its own attempt as
        /// SequenceId and AttemptId. Children with further inner results become groups themselves
        /// and recurse with this node's flag.
        /// </summary>
        private void CreateSubResult(bool isReRun, TestRunTestResult localTestResult, List<TestSubResult> testSubResults, ExtendedTestCaseResult testCaseResult, ref int idCounter)
        {
            var subTestResult = new TestSubResult
            {
                Id = ++idCounter,
                Outcome = ToAzureDevOpsOutcome(localTestResult.Outcome).ToString(),
                ErrorMessage = localTestResult.ErrorMessage,
                StackTrace = localTestResult.ErrorStackTrace,
                StartedDate = localTestResult.StartTime.GetValueOrDefault(),
                CompletedDate = localTestResult.EndTime.GetValueOrDefault(),
                ComputerName = localTestResult.ComputerName,
                DurationInMs = (long)(localTestResult.Duration?.TotalMilliseconds ?? 0L),
                DisplayName = localTestResult.Name
            };

            if (isReRun)
            {
                var attemptId = localTestResult.Attempt.GetValueOrDefault();
                subTestResult.SequenceId = attemptId;
                SetCustomField(subTestResult, "AttemptId", attemptId);
            }

            testSubResults.Add(subTestResult);
            // The sub-result itself is the attachment target, so its console output and files are
            // uploaded against it once its server id is known.
            RegisterInnerResultAttachments(testCaseResult, localTestResult, subTestResult);

            if (localTestResult.InnerResults.Any())
            {
                if (localTestResult.IsReRun)
                {
                    subTestResult.ResultGroupType = ResultGroupType.Rerun;
                    SetCustomField(subTestResult, "AttemptId", localTestResult.Attempt.GetValueOrDefault());
                }
                else
                {
                    subTestResult.ResultGroupType = ResultGroupType.DataDriven;
                }

                if (subTestResult.SubResults == null)
                {
                    subTestResult.SubResults = new List<TestSubResult>();
                }

                foreach (var innerResult in localTestResult.InnerResults)
                {
                    CreateSubResult(localTestResult.IsReRun, innerResult, subTestResult.SubResults, testCaseResult, ref idCounter);
                }
            }
        }

        /// <summary>
        /// Two overloads are needed because TestCaseResult and TestSubResult each hold their own
        /// CustomFields list; both create the list on first use.
        /// </summary>
        private void SetCustomField(TestCaseResult result, string fieldName, object value)
        {
            if (result.CustomFields == null)
            {
                result.CustomFields = new List<CustomTestField>();
            }
            SetCustomFieldInternal(result.CustomFields, fieldName, value);
        }

        private void SetCustomField(TestSubResult result, string fieldName, object value)
        {
            if (result.CustomFields == null)
            {
                result.CustomFields = new List<CustomTestField>();
            }
            SetCustomFieldInternal(result.CustomFields, fieldName, value);
        }

        /// <summary>
        /// A field name already present has its value replaced, so repeated calls never add
        /// duplicate entries.
        /// </summary>
        private void SetCustomFieldInternal(List<CustomTestField> customFields, string fieldName, object value)
        {
            var customField = customFields.FirstOrDefault(f => f.FieldName == fieldName);
            if (customField != null)
            {
                customField.Value = value;
                return;
            }

            customFields.Add(new CustomTestField
            {
                FieldName = fieldName,
                Value = value
            });
        }
        
        /// <summary>
        /// Lists executed leaves as "name: outcome" joined by ";" and a Markdown line break, then
        /// summarizes not-executed leaves as a count with their names. Parent "Login" with leaves
        /// "Login, admin" Passed and "Login - x" NotExecuted gives "admin: Passed;  \n1 NotExecuted
        /// results: x". The outcome shown is the local TestOutcome name.
        /// </summary>
        private string GetInnerResultComment(TestRunTestResult localTestResult)
        {
            // Materialized once because it is filtered twice below.
            var innerResults = localTestResult.GetFlattenLeafInnerResults().ToArray();
            var executedResults = innerResults
                .Where(ir => ToAzureDevOpsOutcome(ir.Outcome) != AzureDevOpsTestOutcome.NotExecuted);
            var notExecutedResults = innerResults
                .Where(ir => ToAzureDevOpsOutcome(ir.Outcome) == AzureDevOpsTestOutcome.NotExecuted)
                .ToArray();

            var comment = string.Join(";" + MarkdownLineBreak, executedResults
                .Select(ir => $"{GetInnerResultNameForComment(ir, localTestResult)}: {ir.Outcome}"));
            if (notExecutedResults.Any())
            {
                comment += $";{MarkdownLineBreak}{notExecutedResults.Length} NotExecuted results: " +
                           string.Join(", ", notExecutedResults
                               .Select(ir => GetInnerResultNameForComment(ir, localTestResult)));
            }

            return comment;
        }

        /// <summary>
        /// Strips the parent name prefix and any leading spaces, commas or hyphens; e.g. "Login,
        /// admin" under "Login" gives "admin". Names without the prefix are returned unchanged.
        /// </summary>
        private static string GetInnerResultNameForComment(TestRunTestResult innerResult, TestRunTestResult result)
        {
            if (innerResult.Name.StartsWith(result.Name))
            {
                return innerResult.Name.Substring(result.Name.Length).TrimStart(' ', ',', '-');
            }

            return innerResult.Name;
        }

        /// <summary>
        /// Maps local outcomes to Azure DevOps outcomes. Most map by name. Warning and Failhint
        /// both map to Warning, Completed to Passed, Pending to InProgress, and Unknown and any
        /// unlisted value to NotExecuted.
        /// </summary>
        private AzureDevOpsTestOutcome ToAzureDevOpsOutcome(TestOutcome outcome)
        {
            switch (outcome)
            {
                case TestOutcome.Error:
                    return AzureDevOpsTestOutcome.Error;
                case TestOutcome.Failed:
                    return AzureDevOpsTestOutcome.Failed;
                case TestOutcome.Timeout:
                    return AzureDevOpsTestOutcome.Timeout;
                case TestOutcome.Aborted:
                    return AzureDevOpsTestOutcome.Aborted;
                case TestOutcome.Inconclusive:
                    return AzureDevOpsTestOutcome.Inconclusive;
                case TestOutcome.Passed:
                    return AzureDevOpsTestOutcome.Passed;
                case TestOutcome.Blocked:
                    return AzureDevOpsTestOutcome.Blocked;
                case TestOutcome.NotExecuted:
                    return AzureDevOpsTestOutcome.NotExecuted;
                case TestOutcome.Warning:
                case TestOutcome.Failhint:
                    return AzureDevOpsTestOutcome.Warning;
                case TestOutcome.Completed:
                    return AzureDevOpsTestOutcome.Passed;
                case TestOutcome.None:
                    return AzureDevOpsTestOutcome.None;
                case TestOutcome.InProgress:
                    return AzureDevOpsTestOutcome.InProgress;
                case TestOutcome.Pending:
                    return AzureDevOpsTestOutcome.InProgress;
                case TestOutcome.Unknown:
                    return AzureDevOpsTestOutcome.NotExecuted;
                case TestOutcome.NotApplicable:
                    return AzureDevOpsTestOutcome.NotApplicable;
                case TestOutcome.MaxValue:
                    return AzureDevOpsTestOutcome.MaxValue;
                default:
                    return AzureDevOpsTestOutcome.NotExecuted;
            }
        }

        /// <summary>
        /// Pairs an action result model with the two indexes used to find it again: the scenario
        /// step it came from and its position in the iteration's action list.
        /// </summary>
        private class TestActionResult
        {
            public TestActionResultModel ActionResultModel { get; }
            
            // index of the source *test step* the result is computed for (including comment, data row steps)
            public int? ScenarioStepIndex { get; }

            // index of the source *test case* step the result is computed for
            public int TestCaseStepIndex { get; }

            public TestActionResult(TestActionResultModel actionResultModel, int? scenarioStepIndex, int testCaseStepIndex)
            {
                ActionResultModel = actionResultModel;
                ScenarioStepIndex = scenarioStepIndex;
                TestCaseStepIndex = testCaseStepIndex;
            }
        }
    }
}
