/*
 * Bridges the synchronizer and the Azure DevOps test APIs: it opens or creates test cases, finds,
 * opens or creates test suites inside test plans, looks up test configurations and test points,
 * and publishes local test results as a completed test run. Test suite lookups go through
 * GetTestSuite, which tries an explicit ID first, then a "#1234" style name, then a name search,
 * and can create a static suite when the name is not found. Publishing follows a fixed order:
 * create the run, add results (in batches of 1000 for the legacy API), upload attachments, then
 * mark the run Completed. The API clients, the settings and the team project name are held in
 * read-only fields and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Identity;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    /// <summary>
    /// Methods related to working with Test Cases
    /// </summary>
    public class TestCaseManager
    {
        /// <summary>
        /// Two trailing spaces followed by a newline form a hard line break in Markdown, so each
        /// entry of a result comment shows on its own line.
        /// </summary>
        private const string MarkdownLineBreak = "  \n";

        private readonly WorkItemFinder _workItemFinder;
        private readonly BelroDorTracer _tracer;
        private readonly ITestPlanHttpClient _testPlanHttpClient;
        private readonly IWorkItemTrackingHttpClient _workItemTrackingHttpClient;
        private readonly ITestManagementHttpClient _testManagementHttpClient;
        private readonly ITfsServiceProvider _tfsServiceProvider;
        private readonly SyncSettings _settings;
        private readonly TestCaseSynchronizerFactory _testCaseSynchronizerFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="TestCaseManager"/> class.
        /// </summary>
        public TestCaseManager(ITfsServiceProvider tfsServiceProvider, SyncSettings settings, TestCaseSynchronizerFactory testCaseSynchronizerFactory, WorkItemFinder workItemFinder, BelroDorTracer tracer, ITestPlanHttpClient testPlanHttpClient)
        {
            // The test plan client is injected directly, while the test management and work item
            // tracking clients are fetched once from the service provider below and reused for the
            // lifetime of this instance.
            _tfsServiceProvider = tfsServiceProvider;
            _settings = settings;
            _testCaseSynchronizerFactory = testCaseSynchronizerFactory;
            _workItemFinder = workItemFinder;
            _tracer = tracer;
            _testPlanHttpClient = testPlanHttpClient;
            _testManagementHttpClient = tfsServiceProvider.GetTestManagementHttpClient();
            _workItemTrackingHttpClient = tfsServiceProvider.GetWorkItemTrackingHttpClient();
        }

        /// <summary>
        /// Open test case for synchronization.
        /// </summary>
        /// <param name="testCaseId"></param>
        /// <returns>Test Case</returns>
        public ITestCaseSynchronizer Open(int testCaseId)
        {
            // Loads an existing work item and wraps it; the false flag is what separates this path
            // from Create, which passes true for a freshly created test case.
            var testCase = _workItemFinder.GetTestCase(testCaseId);

            return _testCaseSynchronizerFactory.CreateTestCaseSynchronizer(testCase, false, _workItemTrackingHttpClient);
        }

        /// <summary>
        /// Create a new test case.
        /// </summary>
        /// <returns></returns>
        public ITestCaseSynchronizer Create()
        {
            var testCase = _workItemFinder.CreateTestCase();

            return _testCaseSynchronizerFactory.CreateTestCaseSynchronizer(testCase, true, _workItemTrackingHttpClient);
        }

        /// <summary>
        /// Finds a test suite by the specified name
        /// </summary>
        /// <param name="testSuiteTitle">Test suite name to find.</param>
        /// <param name="planId">Test plan id to look in.</param>
        /// <param name="loadTestCaseIds">If false the initialization of TestCaseIds is skipped. </param>
        /// <returns></returns>
        public TestSuiteSynchronizer FindTestSuite(string testSuiteTitle, int? planId = null, bool loadTestCaseIds = true)
        {
            // A null suite (name not found) is passed on to the caller as null, unlike
            // OpenTestSuite, which throws for a missing ID.
            TestSuiteWrapper testSuite = _workItemFinder.FindTestSuiteByName(testSuiteTitle, planId, loadTestCaseIds);
            if (testSuite == null) return null;

            return TestSuiteSynchronizer.Create(testSuite, _testManagementHttpClient, this, _settings, _tracer);
        }

        /// <summary>
        /// Opens the test suite for test suites specified by ID.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="planId">The plan identifier.</param>
        /// <param name="loadTestCaseIds">If false the initialization of TestCaseIds is skipped. </param>
        /// <returns></returns>
        /// <exception cref="BelroDorException"></exception>
        public TestSuiteSynchronizer OpenTestSuite(int id, int? planId = null, bool loadTestCaseIds = true)
        {
            TestSuiteWrapper testSuite = _workItemFinder.FindTestSuiteById(id, planId, loadTestCaseIds);
            // Lookup by ID is treated as a hard requirement, so a missing suite raises an error
            // naming the ID instead of returning null.
            if (testSuite == null) throw new BelroDorException($"Test suite with id #{id} not found.");

            return TestSuiteSynchronizer.Create(testSuite, _testManagementHttpClient, this, _settings, _tracer);
        }

        public TestPlan GetPlanForCreateSuite(int? planId = null)
        {
            // With an explicit plan ID the plan is loaded directly and any failure is rewrapped
            // with the plan number; without one the project must contain exactly one test plan.
            if (planId != null)
            {
                try
                {
                    return _testPlanHttpClient.GetPlanById(_settings.TeamProjectName, planId.Value);
                }
                catch (Exception ex)
                {
                    throw new BelroDorException($"Unable to create test suite: Unable to load test plan #{planId.Value}.", ex);
                }
            }

            try
            {
                return GetTargetSingleTestPlan();
            }
            catch (BelroDorException ex)
            {
                // Only the message of the inner error is kept, extended with advice to create the
                // suite by hand, e.g. "Unable to create test suite: Multiple test plans found.
                // Please create the static test suite manually in the appropriate test plan."
                throw new BelroDorException("Unable to create test suite: " + ex.Message + " Please create the static test suite manually in the appropriate test plan.");
            }
        }

        /// <summary>
        /// Creates a static test suite in an existing test plan.
        /// </summary>
        /// <param name="testSuiteTitle">The test suite title.</param>
        /// <param name="planId">The plan identifier to create the test suite in.</param>
        /// <param name="parentSuiteId">The parent suite identifier.</param>
        /// <returns></returns>
        public StaticTestSuiteSynchronizer CreateStaticTestSuite(string testSuiteTitle, int? planId = null, int? parentSuiteId = null)
        {
            // Plan loading errors surface as BelroDorException with a suite-creation message.
            TestPlan plan = GetPlanForCreateSuite(planId);

            // When no parent is given the new suite goes directly under the plan's root suite; a
            // null title falls back to a name built from the current local time.
            StaticTestSuite newTestSuite = _workItemFinder.CreateStaticTestSuite(plan.Id, parentSuiteId ?? plan.RootSuite.Id);
            newTestSuite.Name = testSuiteTitle ?? $"BelroDor Suite {DateTime.Now}";

            return new StaticTestSuiteSynchronizer(newTestSuite, _testManagementHttpClient, this, _settings, _tracer);
        }

        public int LoadTestSuiteTestCaseCount(int planId, int testSuiteId)
        {
            // The whole list of test cases in the suite is fetched only to read its count.
            return _testManagementHttpClient.GetTestCases(_settings.TeamProjectName, planId, testSuiteId).Count;
        }

        /// <summary>
        /// Finds the only test plan in the project
        /// </summary>
        /// <returns></returns>
        /// <exception cref="BelroDorException">Unable to find a test plan.
        /// or
        /// Multiple test plans found.</exception>
        public TestPlan GetTargetSingleTestPlan()
        {
            // Exactly one plan is accepted: zero plans and two or more plans both throw, so this
            // is usable only in projects with a single test plan.
            List<TestPlan> testPlans = _testPlanHttpClient.GetTestPlans(_settings.TeamProjectName, true);
            if (testPlans.Count == 0) throw new BelroDorException("Unable to find a test plan.");
            if (testPlans.Count > 1) throw new BelroDorException("Multiple test plans found.");

            return testPlans[0];
        }

        public TestRunConfiguration OpenTestConfiguration(int configurationId)
        {
            // Only the configuration's ID and name are carried over into the lightweight run
            // configuration.
            TestConfiguration configuration = _testPlanHttpClient.GetTestConfigurationById(_settings.TeamProjectName, configurationId);
            return new TestRunConfiguration(configuration.Id, configuration.Name);
        }

        public TestRunConfiguration FindTestConfiguration(string configurationName, bool throwWhenNotFound = false)
        {
            List<TestConfiguration> configurations = _testPlanHttpClient.GetTestConfigurations(_settings.TeamProjectName);
            // Matching is case-insensitive under the current culture and takes the first
            // configuration whose name matches.
            TestConfiguration configuration = configurations.FirstOrDefault(c => string.Equals(c.Name, configurationName, StringComparison.CurrentCultureIgnoreCase));
            if (configuration == null)
            {
                if (throwWhenNotFound)
                {
                    // The error lists every configuration in the project as "#id - name" joined by
                    // commas, e.g. "#1 - A, #2 - B", so the user can pick a valid name.
                    string foundConfigurationList = string.Join(", ", configurations.Select(c => $"#{c.Id} - {c.Name}"));
                    throw new BelroDorException($"Unable to find configuration '{configurationName}'. The following configurations exists: {foundConfigurationList}");
                }

                return null;
            }

            return new TestRunConfiguration(configuration.Id, configuration.Name);
        }

        public IEnumerable<TestPointDetails> GetTestPoints(int testPlanId, int testSuiteId, TestRunConfiguration configuration)
        {
            // Only the revision and title work item fields are requested, and they come back
            // inside WorkItemProperties, which GetWorkItemProperty unpacks; the Select is lazy, so
            // the mapping (including int.Parse of the test case ID, which throws on a non-numeric
            // ID) runs when the caller enumerates.
            return _testManagementHttpClient.GetPoints(_settings.TeamProjectName, testPlanId, testSuiteId, configuration.Id.ToString(), "System.Rev,System.Title")
                .Select(p => new TestPointDetails
                {
                    PointId = p.Id,
                    TestSuiteId = testSuiteId,
                    TestCaseId = int.Parse(p.TestCase.Id),
                    TestCaseRevision = GetWorkItemProperty<int>(p.WorkItemProperties, "System.Rev"),
                    TestCaseTitle = GetWorkItemProperty<string>(p.WorkItemProperties, "System.Title")
                });
        }

        /// <summary>
        /// Expects an object array of JObjects shaped like {"workItem": {"key": name, "value":
        /// ...}} and returns the first value whose key equals the name, converted to T; when props
        /// is not an array or no key matches, the default is returned, i.e. 0 for the revision and
        /// null for the title.
        /// </summary>
        private T GetWorkItemProperty<T>(object props, string name)
        {
            if (props is object[])
            {
                var val = ((object[])props)
                    .OfType<JObject>()
                    .Select(jp =>
                    {
                        if (jp.TryGetValue("workItem", out var wiToken) &&
                            wiToken is JObject wiPropertyValueToken &&
                            wiPropertyValueToken.TryGetValue("key", out var keyToken) &&
                            name.Equals(keyToken.Value<string>()) &&
                            wiPropertyValueToken.TryGetValue("value", out var valueToken))
                        {
                            return valueToken;
                        }

                        return null;
                    })
                    .FirstOrDefault(vt => vt != null);
                // The null check keeps the default value for a missing key instead of converting a
                // null token.
                if (val != null)
                    return val.Value<T>();
            }
            return default;
        }

        /// <summary>
        /// Builds a run against the given plan, turns each test point/result pair into one test
        /// case result, adds them, uploads each attachment file with its attachment type, and
        /// finally updates the run to Completed, returning the updated run.
        /// </summary>
        public TestRun CreateTestRun(
            int testPlanId,
            RunCreateSettings runCreateSettings,
            Dictionary<TestPointDetails, TestRunUnitTestResult> resultsByTestPointId,
            Dictionary<string, string> attachmentsWithType)
        {
            // create a test run
            var newRun = new RunCreateModel(
                runCreateSettings.RunName,
                "",
                null,
                new ShallowReference(testPlanId.ToString(), "", ""),
                null,
                runCreateSettings.BuildId ?? 0,
                "", 
                runCreateSettings.IsAutomated, 
                "", 
                "", 
                "", 
                "", 
                "", 
                runCreateSettings.RunComment ?? "", 
                "", 
                runCreateSettings.StartedDate?.ToString("s"), 
                "", 
                null, 
                null, 
                null, 
                null, 
                null, 
                runCreateSettings.BuildPlatform ?? "", 
                runCreateSettings.BuildFlavor ?? "", 
                "", 
                "", 
                null, 
                "", 
                null);

            // The run must exist before results and attachments can be added, because both calls
            // need its ID; a missing BuildId is sent as 0 and the started date uses the sortable
            // "s" format, which has no time zone part.
            TestRun testRun = _testManagementHttpClient.CreateTestRun(newRun, _settings.TeamProjectName);

            // When no authorized identity is known, results are sent without a RunBy reference.
            var runBy = _tfsServiceProvider.AuthorizedIdentity != null ? new IdentityRef { Id = _tfsServiceProvider.AuthorizedIdentity.Id.ToString() } : null;
            TestCaseResult[] testCaseResults = resultsByTestPointId.Select(pair => CreateTestCaseResult(pair.Value, pair.Key, runCreateSettings.UseLegacyApi, runCreateSettings.TestResultComment, runBy)).ToArray();

            // With the newer API, or with 1000 results or fewer, everything is sent in a single
            // call.
            if (runCreateSettings.UseLegacyApi && testCaseResults.Length > 1000)
            {
                //old api supports max 1000 results
                int batchCount = (testCaseResults.Length + 999) / 1000;
                // Example: 2500 results give (2500 + 999) / 1000 = 3 batches, starting at 0, 1000
                // and 2000 with lengths 1000, 1000 and 500.
                _tracer.LogDebug($"Start batching {testCaseResults.Length} results to {batchCount} batches");
                for (int i = 0; i < batchCount; i++)
                {
                    int start = (i * 1000);
                    int count = Math.Min(1000, testCaseResults.Length - start);
                    _tracer.LogDebug($"Adding batch #{i}, start: {start}, length: {count}");
                    AddTestResults(testCaseResults.Skip(start).Take(count), testRun);
                }
            }
            else
            {
                AddTestResults(testCaseResults, testRun);
            }

            // Each dictionary key is a file path and each value its attachment type; a file that
            // cannot be read throws and stops the run before it is completed.
            foreach (var attachment in attachmentsWithType)
            {
                CreateAttachment(attachment.Key, attachment.Value, testRun.Id);
            }

            // complete the test run
            var completeTestRunParams = new RunUpdateModel(
                "",
                runCreateSettings.CompletedDate?.ToString("s"),
                "", 
                "Completed", 
                "", 
                null, 
                "", 
                "", 
                runCreateSettings.RunComment ?? "", 
                null, 
                "");
            // The run is marked Completed only after all results and attachments have been added,
            // with the completed date in the same "s" format as the start date.
            return _testManagementHttpClient.UpdateTestRun(completeTestRunParams, _settings.TeamProjectName, testRun.Id);
        }

        private void AddTestResults(IEnumerable<TestCaseResult> testCaseResults, TestRun testRun)
        {
            // Materializing once lets the count be logged and the same array be sent.
            var testCaseResultArr = testCaseResults.ToArray();
            _tracer.LogDebug($"Adding {testCaseResultArr.Length} test case results");
            // The results returned by the add call are the ones sent back in the update, so the
            // update targets exactly the results this call created.
            List<TestCaseResult> addedResults = _testManagementHttpClient.AddTestResultsToTestRun(testCaseResultArr, _settings.TeamProjectName, testRun.Id);
            foreach (var r in addedResults)
            {
                // Before the update each returned result gets an empty comment, the Completed
                // state and its sub-result list emptied, when one is present.
                r.Comment = "";
                r.State = "Completed";
                r.SubResults?.Clear();
            }
            _testManagementHttpClient.UpdateTestResults(addedResults.ToArray(), _settings.TeamProjectName, testRun.Id);
        }

        private void CreateAttachment(string filePath, string attachmentType, int testRunId)
        {
            // The whole file is read into memory and Base64-encoded, since the attachment request
            // carries the content inline.
            string attachmentStream = Convert.ToBase64String(File.ReadAllBytes(filePath));

            // The comment is built from the extension, e.g. "report.trx" gives "TRX File"; a file
            // without an extension gives " File".
            TestAttachmentRequestModel attachmentRequest = new TestAttachmentRequestModel(attachmentStream, Path.GetFileName(filePath),
                Path.GetExtension(filePath).TrimStart('.').ToUpperInvariant() + " File", attachmentType);
            _testManagementHttpClient.CreateTestRunAttachment(attachmentRequest, _settings.TeamProjectName, testRunId);
        }

        /// <summary>
        /// Maps one local result onto an API result tied to its test point and test case; the
        /// outcome goes through ToAzureDevOpsOutcome, and missing start or end times become
        /// default(DateTime) while a missing duration becomes 0.
        /// </summary>
        private TestCaseResult CreateTestCaseResult(
            TestRunUnitTestResult localTestResult,
            TestPointDetails testPoint,
            bool useLegacyApi,
            string testResultComment,
            IdentityRef testRunLastUpdatedBy)
        {
            TestCaseResult testCaseResult = new TestCaseResult()
            {
                Outcome = ToAzureDevOpsOutcome(localTestResult.Outcome).ToString(),
                State = "Completed",
                ErrorMessage = localTestResult.ErrorMessage,
                StackTrace = localTestResult.ErrorStackTrace,
                StartedDate = localTestResult.StartTime ?? default(DateTime),
                CompletedDate = localTestResult.EndTime ?? default(DateTime),
                ComputerName = localTestResult.ComputerName,
                DurationInMs = localTestResult.Duration?.TotalMilliseconds ?? 0,
                Comment = testResultComment,
                RunBy = testRunLastUpdatedBy,
                TestPoint = new ShallowReference(testPoint.PointId.ToString(), "", ""),
                TestCase = new ShallowReference(testPoint.TestCaseId.ToString(), "", "")
            };
            // The test case revision and title from the test point are sent only with the newer
            // API.
            if (!useLegacyApi)
            {
                testCaseResult.TestCaseRevision = testPoint.TestCaseRevision;
                testCaseResult.TestCaseTitle = testPoint.TestCaseTitle;
            }

            // Data-driven results: with the newer API each inner result becomes a sub-result in a
            // DataDriven group, and with either API a summary of the inner results is appended to
            // the comment.
            if (localTestResult.InnerResults.Any())
            {
                if (!useLegacyApi)
                {
                    testCaseResult.ResultGroupType = ResultGroupType.DataDriven;
                    // Reuses any existing list and otherwise creates one, so the loop below can
                    // add to it.
                    testCaseResult.SubResults = testCaseResult.SubResults ?? new List<TestSubResult>();
                    foreach (TestRunUnitTestResult innerResult in localTestResult.InnerResults)
                    {
                        testCaseResult.SubResults.Add(new TestSubResult
                        {
                            Outcome = ToAzureDevOpsOutcome(innerResult.Outcome).ToString(),
                            ErrorMessage = innerResult.ErrorMessage,
                            StackTrace = innerResult.ErrorStackTrace,
                            StartedDate = innerResult.StartTime ?? default(DateTime),
                            CompletedDate = innerResult.EndTime ?? default(DateTime),
                            ComputerName = innerResult.ComputerName,
                            DurationInMs = (long)(innerResult.Duration?.TotalMilliseconds ?? 0),
                            DisplayName = innerResult.Name
                        });
                    }
                }
                // The summary follows the run's own comment after ";" and a Markdown line break,
                // or stands alone when that comment is null or empty.
                string innerResultComment = GetInnerResultComment(localTestResult);
                testCaseResult.Comment = string.IsNullOrEmpty(testCaseResult.Comment)
                    ? innerResultComment
                    : testCaseResult.Comment + ";" + MarkdownLineBreak + innerResultComment;
            }

            return testCaseResult;
        }

        /// <summary>
        /// Lists each executed inner result as "name: outcome", then gathers the NotExecuted ones
        /// into a single count line.
        /// </summary>
        private string GetInnerResultComment(TestRunUnitTestResult localTestResult)
        {
            // The split uses the mapped outcome, so local outcomes that map to NotExecuted (such
            // as Unknown) also land in the not-shown group.
            var resultsToShow = localTestResult.InnerResults
                .Where(ir => ToAzureDevOpsOutcome(ir.Outcome) != AzureDevOpsTestOutcome.NotExecuted)
                .ToArray();
            var resultsNotShown = localTestResult.InnerResults
                .Where(ir => ToAzureDevOpsOutcome(ir.Outcome) == AzureDevOpsTestOutcome.NotExecuted)
                .ToArray();

            // The printed outcome is the local one, not the mapped one. Example: inner results A
            // Passed, B Failed and C NotExecuted give "A: Passed;" + break + "B: Failed;" + break
            // + "1 NotExecuted results: C".
            string innerResultComment =
                string.Join(";" + MarkdownLineBreak, resultsToShow.Select(ir => $"{GetInnerResultNameForComment(ir, localTestResult)}: {ir.Outcome}"));

            if (resultsNotShown.Any())
            {
                innerResultComment += $";{MarkdownLineBreak}{resultsNotShown.Length} NotExecuted results: " +
                                      string.Join(", ", resultsNotShown.Select(ir => GetInnerResultNameForComment(ir, localTestResult)));
            }

            return innerResultComment;
        }

        /// <summary>
        /// Ignore the result name prefixes in the result names
        /// </summary>
        private static string GetInnerResultNameForComment(TestRunUnitTestResult innerResult, TestRunUnitTestResult result)
        {
            // Example: parent "Login" with inner result "Login - admin" leaves " - admin", and
            // trimming leading spaces, commas and dashes gives "admin"; a name without the
            // parent's prefix is returned unchanged.
            if (innerResult.Name.StartsWith(result.Name))
                return innerResult.Name.Substring(result.Name.Length).TrimStart(' ', ',', '-');
            return innerResult.Name;
        }

        private AzureDevOpsTestOutcome ToAzureDevOpsOutcome(TestOutcome outcome)
        {
            // Several local outcomes share one target: Disconnected and Warning both give Warning,
            // Pending and InProgress both give InProgress, and PassedButRunAborted counts as
            // Passed.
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
                case TestOutcome.PassedButRunAborted:
                    return AzureDevOpsTestOutcome.Passed;
                case TestOutcome.NotRunnable:
                    return AzureDevOpsTestOutcome.Blocked;
                case TestOutcome.NotExecuted:
                    return AzureDevOpsTestOutcome.NotExecuted;
                case TestOutcome.Disconnected:
                    return AzureDevOpsTestOutcome.Warning;
                case TestOutcome.Warning:
                    return AzureDevOpsTestOutcome.Warning;
                case TestOutcome.Passed:
                    return AzureDevOpsTestOutcome.Passed;
                case TestOutcome.Completed:
                    return AzureDevOpsTestOutcome.None;
                case TestOutcome.InProgress:
                    return AzureDevOpsTestOutcome.InProgress;
                case TestOutcome.Pending:
                    return AzureDevOpsTestOutcome.InProgress;
                // Unknown and any value not listed fall back to NotExecuted, which also puts them
                // in the not-shown group of the inner-result comment.
                case TestOutcome.Unknown:
                    return AzureDevOpsTestOutcome.NotExecuted;
                case TestOutcome.NotApplicable:
                    return AzureDevOpsTestOutcome.NotApplicable;
                case TestOutcome.NotImpacted:
                    return AzureDevOpsTestOutcome.MaxValue;
                default:
                    return AzureDevOpsTestOutcome.NotExecuted;
            }
        }

        public ITestSuiteReader GetTestSuiteReader(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            // Read-only access never creates a suite, so a name that is not found throws.
            return GetTestSuite(testSuiteConfiguration, false, loadTestCaseIds);
        }

        public StaticTestSuiteSynchronizer GetStaticTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool loadTestCaseIds)
        {
            // With creation allowed, a suite name that is not found produces a new static suite in
            // the target plan.
            var testSuiteSynchronizer = GetTestSuite(testSuiteConfiguration, true, loadTestCaseIds);
            // The check runs before the cast, which needs the object to be a
            // StaticTestSuiteSynchronizer.
            testSuiteSynchronizer.AssertStaticTestSuite();
            return (StaticTestSuiteSynchronizer)testSuiteSynchronizer;
        }

        private TestSuiteSynchronizer GetTestSuite(TestSuiteConfiguration testSuiteConfiguration, bool createStaticIfNotFound, bool loadTestCaseIds)
        {
            // The elapsed time of the lookup is measured so that a hint can be shown only when it
            // was slow.
            TimeSpan queryDurationWarningLimit = TimeSpan.FromSeconds(2);
            Stopwatch sw = new Stopwatch();
            sw.Start();
            var result = GetTestSuiteInternal(testSuiteConfiguration, createStaticIfNotFound, loadTestCaseIds);
            sw.Stop();

            if (result != null)
            {
                // The hint appears only when a suite was found, no plan ID was configured and the
                // lookup took 2 seconds or more; it names the found suite's plan ID so the user
                // can copy it into the configuration.
                if (testSuiteConfiguration.TestPlanId == null)
                {
                    if (sw.Elapsed >= queryDurationWarningLimit)
                    {
                        _tracer.TraceHint($"Hint: to improve the execution time of the test suite loading, specify the test plan ID '{result.TestPlanId}' in the 'remote/testSuite/testPlanId' setting of the configuration.");
                    }
                }
            }

            return result;
        }

        private TestSuiteSynchronizer GetTestSuiteInternal(TestSuiteConfiguration testSuiteConfiguration, bool createStaticIfNotFound, bool loadTestCaseIds)
        {
            // Resolution order: the configured ID wins; otherwise a name like "#1234" is read as
            // ID 1234; otherwise the name is searched. A name like "#abc" fails to parse and is
            // searched as a name.
            int? suiteId = testSuiteConfiguration.Id;
            int id;
            if (suiteId == null && testSuiteConfiguration.Name != null && testSuiteConfiguration.Name.StartsWith("#") && int.TryParse(testSuiteConfiguration.Name.Substring(1), out id))
                suiteId = id;

            if (suiteId != null)
            {
                // Opening by ID throws when the suite is missing, so the create-if-not-found path
                // applies only to names.
                return OpenTestSuite(suiteId.Value, testSuiteConfiguration.TestPlanId, loadTestCaseIds);
            }

            if (testSuiteConfiguration.Name != null)
            {
                var testSuiteSynchronizer = FindTestSuite(testSuiteConfiguration.Name, testSuiteConfiguration.TestPlanId, loadTestCaseIds);
                if (testSuiteSynchronizer == null)
                {
                    if (createStaticIfNotFound)
                    {
                        testSuiteSynchronizer = CreateStaticTestSuite(testSuiteConfiguration.Name, testSuiteConfiguration.TestPlanId);
                    }
                    else
                    {
                        // A purely numeric name such as "1234" is probably an ID, so the error
                        // suggests the ID setting or the "#1234" form.
                        if (testSuiteConfiguration.Name.All(char.IsDigit))
                        {
                            throw new BelroDorException($"Could not find test suite '{testSuiteConfiguration}'. Consider specifying it as Test Suite ID instead using the 'id' setting in the configuration file or using the #1234 format.");
                        }
                        throw new BelroDorException($"Could not find test suite '{testSuiteConfiguration}'.");
                    }
                }

                return testSuiteSynchronizer;
            }

            // Neither an ID nor a name is configured.
            throw new InvalidOperationException("Invalid test suite configuration");
        }

        public ITestSuiteReader[] GetRequirementTestSuites(int testPlanId)
        {
            // Only requirement-based suites with a positive requirement ID are kept, and each is
            // opened again by ID inside the plan, without loading its test case IDs.
            return _testPlanHttpClient.GetTestSuitesForPlan(_settings.TeamProjectName, testPlanId)
                .Where(s => s.SuiteType == TestSuiteType.RequirementTestSuite && s.RequirementId > 0)
                .Select(s => GetTestSuiteReader(new TestSuiteConfiguration {Id = s.Id, TestPlanId = testPlanId}, false))
                .ToArray();
        }

        public ITestSuiteReader[] GetTestSuites(int testPlanId)
        {
            // Every suite in the plan is opened again by its ID, so each one costs a separate
            // lookup.
            return _testPlanHttpClient.GetTestSuitesForPlan(_settings.TeamProjectName, testPlanId)
                .Select(s => GetTestSuiteReader(new TestSuiteConfiguration {Id = s.Id, TestPlanId = testPlanId}, false))
                .ToArray();
        }

        public ITestSuiteReader[] GetSubSuitesFor(int testPlanId, ITestSuiteReader[] suites)
        {
            // Collects all descendants of the given suites within the plan, excluding the given
            // suites themselves.
            var allTestSuites = _testPlanHttpClient.GetTestSuitesForPlan(_settings.TeamProjectName, testPlanId);
            var subSuites = new HashSet<TestSuite>(
                allTestSuites.Where(sub => suites.Any(s => s.Id == sub.Id))
            );

            // Each pass adds every suite whose parent is already in the set, and the loop stops
            // once a pass leaves the count unchanged. Example: given A with child B and grandchild
            // C, the first pass adds B, the second adds C, and the third adds nothing.
            var i = 0;
            while (subSuites.Count > i)
            {
                i = subSuites.Count;
                subSuites.AddRange(allTestSuites
                    .Where(sub => sub.ParentSuite != null 
                                  && subSuites.Any(s => s.Id == sub.ParentSuite.Id))
                );
            }

            // The starting suites are removed so that only their sub-suites are returned, each
            // opened as a reader without test case IDs.
            subSuites.RemoveWhere(sub => suites.Any(s => s.Id == sub.Id));

            return subSuites
                .Select(s => GetTestSuiteReader(new TestSuiteConfiguration {Id = s.Id, TestPlanId = testPlanId}, false))
                .ToArray();
        }
    }
}
