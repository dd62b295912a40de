/*
 * Finds the test run result that belongs to one linked local test case and records it for
 * publishing. Initialize copies the test case id onto the shared sync context. Synchronize asks
 * the matcher service for a result and always records the test case as considered. It filters out
 * results that were not executed and rejects duplicate ids and test cases missing from the test
 * points. It analyzes the local source and stores the details in MatchedResults under the test
 * case id. Every rejection is an exception: skip exceptions for not found, all filtered and no
 * test point, and a TestCaseDuplicated error for a repeated id. All collected state lives in the
 * shared PublishTestResultContext.
 */
using BelroDor.Analyzing;
using BelroDor.Integration.TestExecution;
using BelroDor.Parsing;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalTestCaseProcessing;
using BelroDor.Tracing;
using BelroDor.Utils;
using System.Linq;
using TestCaseIdentifier = BelroDor.Synchronization.TestCaseIdentifier;

namespace BelroDor.Tasks.PublishTestResults
{
    [BelroDorTask(Priority.MatchScenarioToTestResult)]
    public class MatchScenarioToTestResultTask : ScenarioTaskBase
    {
        protected readonly TestCaseIdentifier _testCaseId;
        protected readonly string _tagPrefix;
        protected readonly TestResultMatcherService _testResultMatcherService;

        protected readonly PublishTestResultContext _publishTestResultContext;
        protected readonly TagServices _tagServices;

        protected readonly LocalTestCaseAnalyzerProvider _localTestCaseAnalyzerProvider;
        public MatchScenarioToTestResultTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId,
            string tagPrefix, ILocalTestCaseTaskFactory localTestCaseTaskFactory,
            PublishTestResultContext publishTestResultContext, TagServices tagServices,
            LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider, TestResultMatcherService testResultMatcherService)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Matched)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _publishTestResultContext = publishTestResultContext;
            _tagServices = tagServices;
            _localTestCaseAnalyzerProvider = localTestCaseAnalyzerProvider;
            _testResultMatcherService = testResultMatcherService;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            // Stores the id on the sync context for later steps that read it from there.
            TestCaseSyncContext.TestCaseIdentifier = _testCaseId;
            context.Tracer.TraceTaskStartMessage(this, string.Format("Finding test result for #{0} ({1})", _testCaseId, LocalTestCase.Name));
            return true;
        }
      
        protected override void Synchronize(SynchronizationContext context)
        {
            context.Tracer.LogVerbose($"Using matcher: {_publishTestResultContext.TestRunnerResultMatcher.ServiceDescription} ({_publishTestResultContext.TestRunnerResultMatcher.GetType().FullName})");

            // A null result means no match; failureMessage carries the matcher's explanation.
            TestRunTestResult testResult = _testResultMatcherService.GetTestResult(_publishTestResultContext.TestRunnerResultMatcher, TestCaseSyncContext.LocalTestCase,
                 TestCaseSyncContext.LocalTestCaseContainer, new TestRunnerResultMatcherArgs(context, _publishTestResultContext.LocalTestRun), out var failureMessage);
            bool found = testResult != null;

            // Added before the not-found check, so every test case that reaches Synchronize is
            // listed, matched or not, together with its failure message.
            _publishTestResultContext.ConsideredLocalTestCases.Add(new ConsideredLocalTestCase(TestCaseSyncContext.LocalTestCase,TestCaseSyncContext.LocalTestCaseContainer, failureMessage));

            if (!found)
            {
                throw new BelroDorSkipException("Not found, skipped.");
            }

            // Counted before filtering so the final message can report how many results were
            // dropped.
            int foundTestResultCount = testResult.GetTestResultCount();
            testResult = Filter(testResult, context);

            // Null only when the top-level result itself was not executed and not-executed tests
            // are excluded; partially executed results survive with fewer inner results.
            if (testResult is null)
            {
                throw new SkipFromConflictException($"Found {foundTestResultCount} results, but all filtered out because they are marked as \"not executed\" and 'publishTestResults/includeNotExecutedTests' is not set to 'true', skip.");
            }

            // A second task with the same id fails here instead of overwriting the first match.
            if (_publishTestResultContext.MatchedResults.ContainsKey(_testCaseId))
            {
                throw new BelroDorException(ErrorCode.TestCaseDuplicated, $"Test result for test case id {_testCaseId} has been already registered. Is this a duplicate test case tag?");
            }

            // All() is true for an empty TestPoints list, so with validation on and no test points
            // every found test case is counted and skipped.
            if (_publishTestResultContext.PerformTestPointValidation && _publishTestResultContext.TestPoints.All(tp => !tp.TestCaseIdentifier.Equals(_testCaseId)))
            {
                _publishTestResultContext.FoundButSkippedBecauseNoTestPoint++;
                throw new BelroDorSkipException("Found, but test suite(s) do not contain the test case (forgot to synchronize with push before?). Skipped.");
            }

            // Analysis runs with analyzingMandatory: true.
            TestCaseSourceData localTestCaseSource = GetLocalTestCaseSource(TestCaseSyncContext);
            var testCaseResultDetails = new TestCaseResultDetails(testResult, TestCaseSyncContext.LocalTestCase,
                                                                  TestCaseSyncContext.LocalTestCaseContainer,
                                                                  localTestCaseSource);
            _publishTestResultContext.MatchedResults.Add(_testCaseId, testCaseResultDetails);

            int matchedTestResultCount = testResult.GetTestResultCount();
            // For example, 5 results found and 3 left after filtering gives 2 filtered out, and
            // the message "Found 5 results, but 2 of them are filtered out."
            int filteredOutTestResultCount = foundTestResultCount - matchedTestResultCount;

            foreach (var leafResult in testResult.GetFlattenLeafResults())
            {
                // Each data row value is shortened with TrimWithEllipses(12), and the pairs are
                // joined as key=value with commas.
                string dataRowText = leafResult.HasDataRow ? $", Data row: {string.Join(",", leafResult.DataRow.Select(dr => dr.Key + "=" + dr.Value.TrimWithEllipses(12)))}" : "";
                context.Tracer.LogVerbose($"  Found result: {leafResult.Name}, {leafResult.Outcome}{dataRowText}");
            }

            // Filtered-out counts take precedence; otherwise more than one matched result gives a
            // count, and a single one just "Found.".
            context.Tracer.TraceTaskDoneMessage(this, filteredOutTestResultCount > 0
                ? $"Found {foundTestResultCount} results, but {filteredOutTestResultCount} of them are filtered out."
                : matchedTestResultCount > 1
                ? $"Found {matchedTestResultCount} results."
                : "Found.", TraceHighlight.Success);
        }

        /// <summary>
        /// Drops not-executed results unless IncludeNotExecutedTests is set. Only the top-level
        /// result and its direct InnerResults are checked, and an unchanged input is returned as is
        /// when nothing needs removing.
        /// </summary>
        private TestRunTestResult Filter(TestRunTestResult testResult, SynchronizationContext context)
        {
            if (context.Settings.Configuration.PublishTestResults.IncludeNotExecutedTests)
            {
                return testResult;
            }

            if (!IsExecuted(testResult))
            {
                return null;
            }

            if (!testResult.InnerResults.Any())
            {
                return testResult;
            }

            var innerResultsToRemove = testResult.InnerResults.Where(ir => !IsExecuted(ir)).ToArray();

            if (innerResultsToRemove.Length == 0)
            {
                return testResult;
            }

            // The removal happens on the object returned by Clone, not on testResult.
            TestRunTestResult newTestResult = testResult.Clone();

            newTestResult.InnerResults.RemoveAll(r => innerResultsToRemove.Contains(r));

            return newTestResult;
        }

        protected TestCaseSourceData GetLocalTestCaseSource(TestCaseSyncContext testCaseSyncContext)
        {
            var args = new LocalTestCaseAnalyzerArgs(testCaseSyncContext.LocalTestCase, testCaseSyncContext);
            var localTestCaseAnalyzer = _localTestCaseAnalyzerProvider.GetService(args, analyzingMandatory: true);
            TestCaseSourceData localTestCaseSource = localTestCaseAnalyzer.Analyze(args);
            return localTestCaseSource;
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
        }

        /// <summary>
        /// Inconclusive, NotExecuted, None and NotImpacted count as not executed; any other outcome
        /// counts as executed.
        /// </summary>
        internal static bool IsExecuted(TestRunTestResult result)
        {
            return result.Outcome != TestOutcome.Inconclusive &&
                   result.Outcome != TestOutcome.NotExecuted &&
                   result.Outcome != TestOutcome.None &&
                   result.Outcome != TestOutcome.NotImpacted;
        }
    }
}
