/*
 * Builds a Zephyr Scale test cycle from local test results and uploads it, then attaches files to
 * the created cycle and its results. CreateTestRun validates the setting keys, maps the run
 * settings onto a TestRun, and turns each local result into one TestResult whose script results
 * come from its non-rerun inner results. After the cycle is posted, CreateAttachments reads the
 * created results back and pairs them with the local ones by position. It then uploads console
 * output, stack traces and attachments at result, iteration and step level. Iterations are ordered
 * by FixInnerResultOrder in both passes, so a script result's index is the same as the iteration
 * index used for its uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using BelroDor.Integration.FieldUpdaters.ValueLoaders;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models;
using BelroDor.Integration.RestApiServices;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.Jira.ZephyrScale;

public class JiraZephyrScaleTestRunManager
{
    private readonly SyncSettings _settings;
    private readonly IBelroDorTracer _tracer;
    private readonly JiraZephyrScaleApiV1IntegrationServices _integrationServices;

    public JiraZephyrScaleTestRunManager(IRemoteConnection remoteConnection, SyncSettings settings, IBelroDorTracer tracer)
    {
        _settings = settings;
        _tracer = tracer;
        // The cast throws InvalidCastException when the connection carries any other integration
        // services type.
        _integrationServices = (JiraZephyrScaleApiV1IntegrationServices) remoteConnection.IntegrationServices;
    }

    /// <summary>
    /// HTML line break placed between the parts of every comment text built below.
    /// </summary>
    private const string ReachTextLineBreak = "<br>";
    /// <summary>
    /// Keys allowed in the test cycle settings, compared case-insensitively by
    /// CheckSupportedSettings; "comment" here fills the cycle description.
    /// </summary>
    private static readonly string[] SupportedTestRunSettings = {"description", "iteration", "version", "folder", "name", "comment"};
    private static readonly string[] SupportedTestResultSettings = {"comment", "environment", "version", "iteration"};

    private void CheckSettings(ZephyrScaleRunCreateSettings runCreateSettings)
    {
        CheckSupportedSettings(runCreateSettings.TestRunSettings, SupportedTestRunSettings, "Test Cycle");
        CheckSupportedSettings(runCreateSettings.TestResultSettings, SupportedTestResultSettings, "test result");
    }

    /// <summary>
    /// A null dictionary passes. Otherwise the first key missing from the supported list throws, so
    /// "Folder" is accepted for "folder", while "owner" fails with a message listing all supported
    /// keys.
    /// </summary>
    internal static void CheckSupportedSettings(TestResultSettingDictionary? settings, string[] supportedSettings, string settingName)
    {
        if (settings == null)
            return;
        var notSupportedSetting = settings.Keys.FirstOrDefault(s => !supportedSettings.Contains(s, StringComparer.InvariantCultureIgnoreCase));
        if (notSupportedSetting != null)
        {
            throw new BelroDorException(ErrorCode.UnsupportedIntegrationSetting, "Not supported " + settingName + " setting: '" + notSupportedSetting +
                                                                                 "'. Supported settings: " + string.Join(", ", supportedSettings));
        }
    }

    public CreateResponse CreateTestRun(ZephyrScaleRunCreateSettings runCreateSettings,
                                        TestCaseResultDetails[] results, List<GenericTestRunAttachment> attachmentsWithType)
    {
        // Validation runs before anything is built, so an unknown key fails before any remote call
        // is made.
        CheckSettings(runCreateSettings);

        var testRun = new TestRun {
            Name = runCreateSettings.RunName,
            ProjectKey = _settings.RemoteProjectName,
            PlannedStartDate = runCreateSettings.StartedDate,
            PlannedEndDate = runCreateSettings.CompletedDate,
        };
        SetSetting(runCreateSettings.TestRunSettings, "comment", v => testRun.Description = v);
        // This is applied after "comment", so when both keys are given the description value wins.
        SetSetting(runCreateSettings.TestRunSettings, "description", v => testRun.Description = v);
        SetSetting(runCreateSettings.TestRunSettings, "iteration", v => testRun.Iteration = v);
        SetSetting(runCreateSettings.TestRunSettings, "version", v => testRun.Version = v);
        // Normalises the folder to exactly one leading slash: "a/b" and "//a/b" both become
        // "/a/b", and an empty value clears it.
        SetSetting(runCreateSettings.TestRunSettings, "folder", v => testRun.Folder = string.IsNullOrEmpty(v) ? null : "/" + v.TrimStart('/'));

        // Each TestResult is kept paired with its local source, so CreateAttachments can map
        // created results back to local data; CreateTestResults yields exactly one per local
        // result.
        var items = results
                   .SelectMany(r => CreateTestResults(runCreateSettings, r, testRun).Select(trr => (trr, r)))
                   .ToArray();

        testRun.Items = items
                       .Select(r => r.trr)
                       .ToArray();

        CreateResponse response = _integrationServices.ZephyrScaleConnection.Api.CreateTestRun(testRun);

        // The key of the new cycle is asserted non-null, because the attachment uploads below need
        // it.
        string testRunKey = response.Key!;
        CreateAttachments(testRunKey, items, attachmentsWithType);
        return response;
    }

    /// <summary>
    /// The setter runs only when the key is present; the value is passed through ToString, and null
    /// stays null.
    /// </summary>
    private void SetSetting(TestResultSettingDictionary? settings, string key, Action<string?> setter)
    {
        if (settings != null && settings.TryGetValue(key, out var value))
        {
            setter(value?.ToString());
        }
    }

    /// <summary>
    /// Script results hold one entry per non-rerun inner result, in FixInnerResultOrder order. With
    /// none, a single entry at index 0 carries the overall outcome and error message. Iteration and
    /// version default to the cycle's values and may be overridden by result settings.
    /// </summary>
    private IEnumerable<TestResult> CreateTestResults(ZephyrScaleRunCreateSettings runCreateSettings, TestCaseResultDetails localResult, TestRun testRun)
    {
        var testResult = new TestResult {
            TestCaseKey = localResult.LocalTestCase.TestCaseLink.TestCaseId.GetExistingStringId(),
            Status = GetStatus(localResult.Result.Outcome),
            ActualStartDate = localResult.Result.StartTime,
            ActualEndDate = localResult.Result.EndTime,
            ExecutionTime = localResult.Result.Duration.HasValue ? (long) localResult.Result.Duration.Value.TotalMilliseconds : null,
            ScriptResults = localResult.Result.InnerResults.Any(ir => !ir.IsPartOfReRun)
                ? FixInnerResultOrder(localResult.Result.InnerResults.Where(ir => !ir.IsPartOfReRun))
                   .Select((ir, i) => new ScriptResult {
                        Index = i, Status = GetStatus(ir.Outcome),
                        Comment = GetIterationComment(ir)
                    }).ToArray()
                : new[] {
                    new ScriptResult {
                        Index = 0,
                        Status = GetStatus(localResult.Result.Outcome),
                        Comment = FormatErrorMessage(localResult.Result),
                    }
                },
            Iteration = testRun.Iteration,
            Version = testRun.Version,
        };

        // A configured comment is combined with a summary of the inner results rather than used as
        // it stands.
        SetSetting(runCreateSettings.TestResultSettings, "comment", v => testResult.Comment = GetTestResultComment(v, localResult));
        SetSetting(runCreateSettings.TestResultSettings, "environment", v => testResult.Environment = v);
        SetSetting(runCreateSettings.TestResultSettings, "version", v => testResult.Version = v);
        SetSetting(runCreateSettings.TestResultSettings, "iteration", v => testResult.Iteration = v);

        yield return testResult;
    }

    /// <summary>
    /// Sorts by start time, then end time, then original position, so two iterations with equal
    /// times keep their input order and the indexes stay the same on every call.
    /// </summary>
    private IEnumerable<TestRunTestResult> FixInnerResultOrder(IEnumerable<TestRunTestResult> results)
    {
        return results
              .Select((r, i) => (r, i))
              .OrderBy(r => r.r.StartTime)
              .ThenBy(r => r.r.EndTime)
              .ThenBy(r => r.i)
              .Select(r => r.r);
    }

    /// <summary>
    /// Error text "x" with data row {a:1, b:2} gives "x&lt;br&gt;Parameters: a: 1, b: 2"; without
    /// an error it gives only "Parameters: a: 1, b: 2".
    /// </summary>
    private string GetIterationComment(TestRunTestResult iterationResult)
    {
        var comment = FormatErrorMessage(iterationResult);

        if (iterationResult.HasDataRow)
        {
            var dataRowString = string.Join(", ", iterationResult.DataRow.Select(dr => dr.Key + ": " + dr.Value));
            if (!string.IsNullOrWhiteSpace(comment))
                comment += ReachTextLineBreak;
            comment += $"Parameters: {dataRowString}";
        }

        return comment;
    }

    /// <summary>
    /// A null or empty message is returned unchanged; any other message is converted to HTML by
    /// TextToHtmlValueLoader.
    /// </summary>
    private string FormatErrorMessage(TestRunTestResult iterationResult)
    {
        if (string.IsNullOrEmpty(iterationResult.ErrorMessage))
            return iterationResult.ErrorMessage;

        var errorMessage = new TextToHtmlValueLoader().LoadValueFromString(iterationResult.ErrorMessage);
        return errorMessage?.ToString();
    }

    /// <summary>
    /// Outcomes not listed, Pending among them, fall through to Blocked.
    /// </summary>
    private TestResultStatus GetStatus(TestOutcome outcome) =>
        outcome switch {
            TestOutcome.NotRunnable => TestResultStatus.NotExecuted,
            TestOutcome.NotExecuted => TestResultStatus.NotExecuted,
            TestOutcome.Ignored => TestResultStatus.NotExecuted,
            TestOutcome.Skipped => TestResultStatus.NotExecuted,
            TestOutcome.Passed => TestResultStatus.Pass,
            TestOutcome.PassedButRunAborted => TestResultStatus.Pass,
            TestOutcome.Warning => TestResultStatus.Pass,
            TestOutcome.Completed => TestResultStatus.Pass,
            TestOutcome.Failed => TestResultStatus.Fail,
            TestOutcome.InProgress => TestResultStatus.InProgress,
            _ => TestResultStatus.Blocked
        };

    /// <summary>
    /// With no inner results the configured comment is returned as is; otherwise the two parts are
    /// joined with ";&lt;br&gt;", or the summary stands alone when no comment was given.
    /// </summary>
    private string GetTestResultComment(string? testResultComment, TestCaseResultDetails testCaseResultDetails)
    {
        if (!testCaseResultDetails.Result.InnerResults.Any())
            return testResultComment;

        string innerResultComment = GetInnerResultComment(testCaseResultDetails.Result);
        var comment = string.IsNullOrEmpty(testResultComment) ? innerResultComment : testResultComment + ";" + ReachTextLineBreak + innerResultComment;
        return comment;
    }

    /// <summary>
    /// Summarises leaf results. Under parent "Login", a leaf "Login, admin" that Passed and a leaf
    /// "Login - guest" that is NotExecuted give "admin: Passed;&lt;br&gt;1 NotExecuted results:
    /// guest".
    /// </summary>
    private string GetInnerResultComment(TestRunTestResult localTestResult)
    {
        var leafResults = localTestResult.GetFlattenLeafInnerResults().ToArray();

        var executedResults = leafResults.Where(ir => !IsNotExecuted(ir.Outcome));
        var notExecutedResults = leafResults.Where(ir => IsNotExecuted(ir.Outcome)).ToArray();

        var comment = string.Join(";" + ReachTextLineBreak, executedResults
                                                           .Select(ir => $"{GetInnerResultNameForComment(ir, localTestResult)}: {ir.Outcome}"));

        if (notExecutedResults.Any())
            comment += $";{ReachTextLineBreak}{notExecutedResults.Length} NotExecuted results: " +
                       string.Join(", ", notExecutedResults.Select(ir => GetInnerResultNameForComment(ir, localTestResult)));
        return comment;
    }

    private bool IsNotExecuted(TestOutcome outcome)
    {
        // Pending is grouped with NotExecuted in the comment summary only; GetStatus maps it
        // separately.
        return outcome == TestOutcome.NotExecuted || outcome == TestOutcome.Pending;
    }

    /// <summary>
    /// Strips the parent name and any leading spaces, commas or dashes, so "Login - guest" under
    /// "Login" becomes "guest"; names without that prefix are kept whole.
    /// </summary>
    private static string GetInnerResultNameForComment(TestRunTestResult innerResult, TestRunTestResult result)
    {
        if (innerResult.Name.StartsWith(result.Name))
            return innerResult.Name.Substring(result.Name.Length).TrimStart(' ', ',', '-');
        return innerResult.Name;
    }

    /// <summary>
    /// Carries the top-level local result and its created id through the step-attachment uploads.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct InnerResultData
    {
        public TestRunTestResult testRunTestResult;
        public int testRunResultId;
    }

    /// <summary>
    /// Run-level attachments are uploaded first. Created results are then fetched and matched to
    /// local ones by array position, stopping when the server returns more results than were sent.
    /// </summary>
    public void CreateAttachments(string testRunKey, (TestResult, TestCaseResultDetails)[] testResults, List<GenericTestRunAttachment> attachmentsWithType)
    {
        foreach (var genericTestRunAttachment in attachmentsWithType)
            CreateAttachment(genericTestRunAttachment, testRunKey);

        TestResult[] createdResults = _integrationServices.ZephyrScaleConnection.Api.GetTestRunTestResults(testRunKey);

        for (var i = 0; i < createdResults.Length; i++)
        {
            if (i >= testResults.Length)
                return;
            var (_, localResult) = testResults[i];
            TestRunTestResult testRunTestResult = localResult.Result;
            // The created result id is asserted non-null; every upload for this result targets it.
            var testRunResultId = createdResults[i].Id!.Value;
            AddOutputAttachments(testRunTestResult, testRunResultId);
            foreach (TestRunAttachment attachment in testRunTestResult.Attachments)
                CreateTestResultAttachment(testRunTestResult, testRunResultId, attachment);

            // Step attachments of the top-level result go in with a null iteration, which becomes
            // index 0 when uploaded.
            AddAttachmentsToStepResults(testRunTestResult, null, new InnerResultData {
                testRunTestResult = testRunTestResult,
                testRunResultId = testRunResultId,
            });

            // Uses the same filter and ordering as CreateTestResults, so iteration i lines up with
            // script result Index i. The second iteration uses index 1 and the file name
            // "Standard_Console_Output_Iteration2.log".
            foreach ((int, TestRunTestResult) iterationResult in 
                     FixInnerResultOrder(testRunTestResult.InnerResults.Where(ir => !ir.IsPartOfReRun))
                                      .Select((ir, iri) => (iri, ir)))
            {
                AddOutputAttachments(iterationResult.Item2,
                                     testRunResultId,
                                     $"_Iteration{iterationResult.Item1 + 1}",
                                     iterationResult.Item1);
                foreach (TestRunAttachment attachment in iterationResult.Item2.Attachments)
                {
                    // Iteration attachments are stored under the parent result's id, targeted by
                    // iteration index.
                    CreateTestResultAttachment(testRunTestResult, testRunResultId, attachment, iterationIndex: iterationResult.Item1);
                }

                AddAttachmentsToStepResults(iterationResult.Item2, iterationResult.Item1, new InnerResultData {
                    testRunTestResult = testRunTestResult,
                    testRunResultId = testRunResultId,
                });
            }
        }
    }

    /// <summary>
    /// Whitespace-only output is skipped. A stack trace is attached only when the result has no
    /// inner results, since the iteration passes cover those that do.
    /// </summary>
    private void AddOutputAttachments(TestRunTestResult testRunTestResult, int testRunResultId, string fileNamePostfix = "", int iterationIndex = 0)
    {
        if (!string.IsNullOrWhiteSpace(testRunTestResult.StdOut))
        {
            CreateTestResultAttachment(testRunTestResult, testRunResultId, testRunTestResult.StdOut,
                                       $"Standard_Console_Output{fileNamePostfix}.log",
                                       iterationIndex: iterationIndex);
        }

        if (!string.IsNullOrWhiteSpace(testRunTestResult.StdErr))
        {
            CreateTestResultAttachment(testRunTestResult,
                                       testRunResultId,
                                       testRunTestResult.StdErr,
                                       $"Standard_Console_Error{fileNamePostfix}.log",
                                       iterationIndex: iterationIndex);
        }

        if (!testRunTestResult.InnerResults.Any() && !string.IsNullOrWhiteSpace(testRunTestResult.ErrorStackTrace))
        {
            CreateTestResultAttachment(testRunTestResult, testRunResultId, testRunTestResult.ErrorStackTrace,
                                       $"StackTrace{fileNamePostfix}.log",
                                       iterationIndex: iterationIndex);
        }
    }

    /// <summary>
    /// Inline base64 content is used when present; otherwise the file at the source path is read.
    /// </summary>
    private void CreateAttachment(GenericTestRunAttachment genericTestRunAttachment, string testRunKey)
    {
        using Stream stream = genericTestRunAttachment.Base64Content == null ? File.OpenRead(genericTestRunAttachment.SourceFilePath!) : new MemoryStream(Convert.FromBase64String(genericTestRunAttachment.Base64Content));
        _integrationServices.ZephyrScaleConnection.Api.CreateTestRunAttachment(testRunKey, stream, genericTestRunAttachment.FileName);
    }

    /// <summary>
    /// The postfix goes before the extension and the prefix in front: "shot.png" with postfix "_x"
    /// becomes "shot_x.png", and prefix "step2_" makes it "step2_shot.png".
    /// </summary>
    private void CreateTestResultAttachment(TestRunTestResult testRunTestResult,
                                            int testResultId,
                                            TestRunAttachment attachment,
                                            string? fileNamePostfix = null,
                                            int? iterationIndex = null,
                                            string? fileNamePrefix = null)
    {
        using Stream stream = GetStreamFromBase64(attachment.Base64Content);
        string fileName = attachment.FileName;
        if (fileNamePostfix != null)
            fileName = Path.GetFileNameWithoutExtension(fileName) + fileNamePostfix + Path.GetExtension(fileName);
        if (fileNamePrefix != null)
            fileName = fileNamePrefix + fileName;

        CreateTestResultAttachmentInternal(testRunTestResult, testResultId, stream, fileName, iterationIndex);
    }

    private void CreateTestResultAttachment(TestRunTestResult testRunTestResult, int testResultId, string stringContent, string fileName, int iterationIndex = 0)
    {
        using Stream stream = GetStreamFromString(stringContent);
        CreateTestResultAttachmentInternal(testRunTestResult, testResultId, stream, fileName, iterationIndex);
    }

    /// <summary>
    /// A null iteration index is sent as 0. A 404 is only traced as a warning when the index is
    /// above 0; at index 0, or for any other error, the exception propagates.
    /// </summary>
    private void CreateTestResultAttachmentInternal(TestRunTestResult testRunTestResult, int testResultId, Stream stream, string fileName, int? iterationIndex)
    {
        try
        {
            _integrationServices.ZephyrScaleConnection.Api.CreateTestResultStepAttachment(testResultId, iterationIndex?? 0, stream, fileName);
        }
        catch (RestApiResponseException ex) when (iterationIndex > 0 && ex.StatusCode == HttpStatusCode.NotFound)
        {
            _tracer.TraceWarning(WarningCode.UnableToPublishTestResultAttachment,
                                 $"Unable to publish test result attachment '{fileName}' to iteration #{iterationIndex} of test result '{testRunTestResult.Name}'. " +
                                 $"This might be caused by a non-existing iteration (e.g. scenario outline examples). Zephyr Scale cannot record multiple executions for the same test in a single test cycle (test run).",
                                 ex);
        }
    }

    /// <summary>
    /// The caller owns the returned stream and disposes it.
    /// </summary>
    public Stream GetStreamFromString(string stringContent) =>
        new MemoryStream(Encoding.UTF8.GetBytes(stringContent));

    private Stream GetStreamFromBase64(string base64Content) =>
        new MemoryStream(Convert.FromBase64String(base64Content));

    /// <summary>
    /// Null StepResults and null attachment lists are skipped. Files land on the given iteration's
    /// script result, and the one-based step number appears only in the "stepN_" file name prefix.
    /// </summary>
    private void AddAttachmentsToStepResults(TestRunTestResult result, int? iterationId, InnerResultData data)
    {
        if (result.StepResults == null)
            return;

        foreach ((TestRunTestStepResult testRunTestStepResult, int stepResultIndex) in result.StepResults.Select((sr,si) => (sr,si)))
        {
            foreach (TestRunAttachment attachment in testRunTestStepResult.Attachments ?? Enumerable.Empty<TestRunAttachment>())
                CreateTestResultAttachment(data.testRunTestResult, data.testRunResultId, attachment, iterationIndex: iterationId, fileNamePrefix: $"step{stepResultIndex+1}_");
        }
    }
}
