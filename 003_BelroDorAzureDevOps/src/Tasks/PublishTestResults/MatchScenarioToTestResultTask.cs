/*
 * Matches one local scenario, by its existing numeric test case id, to a result in the local test
 * run and records the match in the shared PublishTestResultContext. Synchronize runs the steps in
 * a fixed order: it optionally adds test points from requirement-based suites, asks the matcher
 * service for a result, and records the test case as considered. It then drops non-executed
 * results, rejects duplicates and test cases without a test point, and stores the details under
 * the id in MatchedResults. The requirement-based test points are added before the test point
 * check, so a test case found only in such a suite still passes it.
 */
using System;
using System.Linq;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.PublishTestResults.Matchers;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.TfsIntegration;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTaskAttribute((int)SynchronizationTaskId.MatchScenarioToTestResult)]
    public class MatchScenarioToTestResultTask : ScenarioTaskBase
    {
        /// <summary>
        /// Key for MatchedResults and the value compared against each test point's TestCaseId.
        /// </summary>
        private readonly int _testCaseId;
        /// <summary>
        /// Only read by ToString, for tracing.
        /// </summary>
        private readonly string _tagPrefix;
        private readonly TestResultMatcherService _testResultMatcherService;
        private readonly PublishTestResultContext _publishTestResultContext;
        private readonly TagServices _tagServices;
        private readonly LocalTestCaseAnalyzerProvider _localTestCaseAnalyzerProvider;

        public MatchScenarioToTestResultTask(TestCaseSyncContext testCaseSyncContext,
            TestCaseIdentifier testCaseId, 
            string tagPrefix,
            ILocalTestCaseTaskFactory localTestCaseTaskFactory,
            PublishTestResultContext publishTestResultContext, 
            TagServices tagServices,
            LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider,
            TestResultMatcherService testResultMatcherService) 
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Matched)
        {
            // Resolved to a number once here; the factory creates this task only after
            // ShouldSyncExistingItems found an existing test case id.
            _testCaseId = testCaseId.GetExistingNumericId();
            _tagPrefix = tagPrefix;
            _publishTestResultContext = publishTestResultContext;
            _tagServices = tagServices;
            _localTestCaseAnalyzerProvider = localTestCaseAnalyzerProvider;
            _testResultMatcherService = testResultMatcherService;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            // Initialize only traces the start message and checks nothing before Synchronize.
            context.Tracer.TraceTaskStartMessage(this, $"Finding test result for #{_testCaseId} ({LocalTestCase.Name})");

            return true;
        }
        protected override void Synchronize(SynchronizationContext context)
        {
            // Both flags must be set for requirement-based test points to be added, and this has
            // to happen before the TestPoints check further down.
            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled && 
                context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.PublishToRequirementBasedTestSuites)
            {
                OnPublishToRequirementTestSuiteMatching(context);
            }

            // A null result means no match; tcDescription is used either way.
            var testResult = _testResultMatcherService.GetTestResult(
                _publishTestResultContext.TestRunnerResultMatcher,
                TestCaseSyncContext.LocalTestCase, 
                TestCaseSyncContext.LocalTestCaseContainer, 
                new TestRunnerResultMatcherArgs(context, _publishTestResultContext.LocalTestRun), 
                out var tcDescription);
            var resultFound = (testResult != null);
            // Added before the not-found check, so unmatched test cases are also listed as
            // considered.
            _publishTestResultContext.ConsideredLocalTestCases.Add(new ConsideredLocalTestCase(TestCaseSyncContext.LocalTestCase, TestCaseSyncContext.LocalTestCaseContainer, tcDescription));

            if (!resultFound)
                throw new SkipFromConflictException("Not found, skipped.");

            // Counted before filtering so the number of filtered-out results can be derived later.
            var rawTestResultCount = testResult.GetTestResultCount();
            var filteredTestResult = Filter(testResult, context);
           
            // Null here means the top-level result itself was not executed while
            // IgnoreNotExecutedTests is on.
            if (filteredTestResult == null)
            {
                throw new SkipFromConflictException(
                    $"Found {rawTestResultCount} results, but all filtered out, skip.");
            }

            // Checked only after filtering, so a second scenario with the same id whose results
            // were all filtered out is skipped rather than reported as a duplicate.
            if (_publishTestResultContext.MatchedResults.ContainsKey(_testCaseId))
                throw new BelroDorException(
                    $"Test result for test case id {_testCaseId} has been already registered. Is this a duplicate test case tag?");

            // The FoundButSkippedBecauseNoTestPoint counter is increased on this path and no
            // other.
            if (_publishTestResultContext.TestPoints.All(tp => tp.TestCaseId != _testCaseId))
            {
                _publishTestResultContext.FoundButSkippedBecauseNoTestPoint++;
                throw new SkipFromConflictException(
                    "Found, but test suite(s) do not contain the test case (forgot to synchronize with push before?). Skipped.");
            }

            var localTestCaseSource = GetLocalTestCaseSource(TestCaseSyncContext);
            var testCaseResultDetails = new TestCaseResultDetails(filteredTestResult, TestCaseSyncContext.LocalTestCase,
                TestCaseSyncContext.LocalTestCaseContainer, localTestCaseSource);
            _publishTestResultContext.MatchedResults.Add(_testCaseId, testCaseResultDetails);
            var filteredTestResultCount = filteredTestResult.GetTestResultCount();
            // For example, 5 raw results with 2 removed gives skipped = 2 and the "filtered out"
            // message; with nothing removed and a count of 1 the message is just "Found.".
            var skipped = rawTestResultCount - filteredTestResultCount;

            context.Tracer.TraceTaskDoneMessage(this,
                skipped > 0
                    ? $"Found {filteredTestResult.InnerResults.Count} results, but {skipped} of them are filtered out."
                    : filteredTestResultCount > 1 ? $"Found {filteredTestResultCount} results." : "Found.",
                TraceHighlight.Highlight);

            // Needs only Enabled, unlike the requirement-suite step, which also needs
            // PublishToRequirementBasedTestSuites.
            if (context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled)
            {
                OnMultiSuitePublishTestResultsMatched(context);
            }
        }

        /// <summary>
        /// Returns testResult unchanged when IgnoreNotExecutedTests is off, when it has no inner
        /// results, or when every inner result was executed. Returns null when the top-level result
        /// was not executed. Otherwise it removes the non-executed inner results from the value
        /// returned by Clone rather than from testResult.
        /// </summary>
        private TestRunTestResult Filter(TestRunTestResult testResult, SynchronizationContext context)
        {
            if (!context.Settings.Configuration.PublishTestResults.IgnoreNotExecutedTests)
                return testResult;
            
            if (!IsExecuted(testResult))
                return null;

            if (!testResult.InnerResults.Any())
                return testResult;

            // Materialised into an array so the set of inner results to drop is fixed before
            // RemoveAll runs.
            var innerResultsToRemove = 
                (from ir in testResult.InnerResults where !IsExecuted(ir) select ir).ToArray();
            if (innerResultsToRemove.Length == 0)
                return testResult;

            var filteredResult = testResult.Clone();
            // If every inner result was not executed, the clone keeps an empty InnerResults list
            // and is still returned, not null.
            filteredResult.InnerResults.RemoveAll(r => innerResultsToRemove.Contains(r));

            return filteredResult;
        }
        
        /// <summary>
        /// Asks for an analyzer with throwExceptionIfNotFound set, so a missing analyzer raises an
        /// exception instead of yielding null source data.
        /// </summary>
        protected TestCaseSourceData GetLocalTestCaseSource(TestCaseSyncContext testCaseSyncContext)
        {
            var args = new LocalTestCaseAnalyzerArgs(testCaseSyncContext.LocalTestCase, testCaseSyncContext);
            return _localTestCaseAnalyzerProvider
                .GetService(args, throwExceptionIfNotFound: true)
                .Analyze(args);
        }

        private void OnMultiSuitePublishTestResultsMatched(SynchronizationContext context)
        {
            // Each test point for this test case is looked up first in TestSuites, then in
            // RequirementTestSuites; points with no matching suite are left out of the traced
            // list.
            var publishingToSuites = (from tp in _publishTestResultContext.TestPoints
                where tp.TestCaseId == _testCaseId
                let ts = _publishTestResultContext.TestSuites.FirstOrDefault(s => s.Id.GetExistingNumericId() == tp.TestSuiteId) 
                         ?? _publishTestResultContext.RequirementTestSuites.FirstOrDefault(s => s.Id.GetExistingNumericId() == tp.TestSuiteId)
                where ts != null
                select ts).ToArray();
            context.Tracer.TraceTaskMessage(this, "Publishing to suites: " + string.Join(", ", publishingToSuites.Select(s => s.Title)), TraceHighlight.Highlight);
        }

        /// <summary>
        /// When LinkTagPrefixes is null or empty, every configured work item link prefix is used;
        /// otherwise only those whose Prefix appears in it. Each link must lead to a
        /// requirement-based suite whose RequirementId equals the linked work item id, and that
        /// suite must hold a test point for this test case under the context's configuration. Any
        /// miss traces a warning and moves on to the next link.
        /// </summary>
        private void OnPublishToRequirementTestSuiteMatching(SynchronizationContext context)
        {
            var selectedTagPrefixes = context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.LinkTagPrefixes;
            var workItemLinkPrefixes = context.Settings.WorkItemLinkPrefixes;
            if (selectedTagPrefixes != null && selectedTagPrefixes.Length != 0)
                workItemLinkPrefixes = workItemLinkPrefixes.Where(lp => selectedTagPrefixes.Contains(lp.Prefix));
            var linkData = _tagServices.GetLinkData(TestCaseSyncContext.LocalTestCase, workItemLinkPrefixes);
            for (var index = 0; index < linkData.Length; index++)
            {
                var link = linkData[index];
                var ts = _publishTestResultContext.RequirementTestSuites.FirstOrDefault(s =>
                    s.RequirementId == link.WorkItemIdentifier.GetExistingNumericId());
                if (ts == null)
                {
                    context.Tracer.TraceTaskMessage(this,
                        $"Could not find a requirement based test suite for the linked work item: {link.WorkItemIdentifier}", TraceHighlight.Warning);
                    continue;
                }

                var tp = ts.GetTestPoints(_publishTestResultContext.Configuration).FirstOrDefault(tp => tp.TestCaseId == _testCaseId);
                if (tp == null)
                {
                    context.Tracer.TraceTaskMessage(this,
                        $"The test case is not included in the related requirement based suite: '{ts.Title}' (#{ts.Id})", TraceHighlight.Warning);
                    continue;
                }
                
                context.Tracer.LogVerbose($"The test result will be also published to requirement based suite: '{ts.Title}' (#{ts.Id})");
                // Adding the point here is what lets the later TestPoints check succeed for this
                // test case.
                _publishTestResultContext.TestPoints.Add(tp);
            }
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
        }

        /// <summary>
        /// Only Inconclusive, NotDynamicTest, Ignored and Pending mark a result as not executed;
        /// any other outcome, Failed included, counts as executed.
        /// </summary>
        internal static bool IsExecuted(TestRunTestResult result)
        {
            return result.Outcome != TestOutcome.Inconclusive && result.Outcome != TestOutcome.NotDynamicTest &&
                   result.Outcome != TestOutcome.Ignored && result.Outcome != TestOutcome.Pending;
        }
    }
}
