/*
 * Matches one local test case, already linked to a test case id, to a result in the loaded local
 * test run and registers it in the shared PublishTestResultContext. Initialize records the id on
 * the sync context. Synchronize asks the matcher service for a result and records the case as
 * considered whether or not it matched. It then drops not-executed results, rejects duplicate ids,
 * optionally checks the id against the test points, and stores the details in MatchedResults.
 * Skips and failures are signalled by throwing exceptions. Because the context is shared by every
 * task instance, the duplicate check depends on ids added by earlier tasks.
 */
using JetBrains.Annotations;
using BelroDor.Analyzing;
using BelroDor.Analyzing.Extensions;
using BelroDor.Configuration;
using BelroDor.Integration;
using BelroDor.Integration.CheckIn;
using BelroDor.Integration.FieldUpdaters.Rendering;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Linq;

namespace BelroDor.Tasks.PublishTestResults
{
    [BelroDorTask(4)]
    public class MatchLocalTestCaseToTestResultTask : ArtifactSyncTaskBase
    {
        protected readonly TestCaseIdentifier _testCaseId;
        /// <summary>
        /// Used only in the ToString output.
        /// </summary>
        protected readonly string _tagPrefix;
        protected readonly TestResultMatcherService _testResultMatcherService;
        protected readonly PublishTestResultContext _publishTestResultContext;
        [NotNull]
        protected readonly TagServices _tagServices;

        protected readonly LocalArtifactAnalyzerProvider LocalArtifactAnalyzerProvider;

        public MatchLocalTestCaseToTestResultTask(
            ArtifactSyncContext artifactSyncContext,
            TestCaseIdentifier testCaseId,
            string tagPrefix,
            ILocalTestCaseTaskFactory localTestCaseTaskFactory,
            PublishTestResultContext publishTestResultContext,
            TagServices tagServices,
            LocalArtifactAnalyzerProvider localArtifactAnalyzerProvider,
            TestResultMatcherService testResultMatcherService)
            : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Matched)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _publishTestResultContext = publishTestResultContext;
            _tagServices = tagServices;
            LocalArtifactAnalyzerProvider = localArtifactAnalyzerProvider;
            _testResultMatcherService = testResultMatcherService;
        }

        /// <summary>
        /// Sets the identifier before tracing, so later steps and traces on the sync context carry
        /// the test case id; always returns true.
        /// </summary>
        protected override bool Initialize(CommandContext context)
        {
            ArtifactSyncContext.Identifier = _testCaseId;
            context.Tracer.TraceTaskStartMessage(this, $"Finding test result for #{_testCaseId} ({LocalArtifact.Name})");
            return true;
        }

        protected override void Synchronize(CommandContext context)
        {
            var testCase = LocalArtifact.AsLocalTestCase();
            context.Tracer.LogVerbose($"Using matcher: {_publishTestResultContext.TestRunnerResultMatcher.ServiceDescription} ({_publishTestResultContext.TestRunnerResultMatcher.GetType().FullName})");
            // A null result means no match. The out values give the rules used for matching, which
            // are kept for diagnostics, and the flaky flag, which is traced at the end.
            var testResult = _testResultMatcherService.GetTestResult(_publishTestResultContext.TestRunnerResultMatcher, testCase, SourceDocument, new TestRunnerResultMatcherArgs(context, _publishTestResultContext.LocalTestRun), out var matchingRules, out var isFlacky);
            var isMatched = testResult != null;

            // Added before the match check, so unmatched cases also appear in the diagnostic
            // listing of PublishSummaryTask.DisplayPublishDiagDetails.
            _publishTestResultContext.ConsideredLocalTestCases.Add(new ConsideredLocalTestCase(testCase, SourceDocument, matchingRules));

            if (!isMatched)
            {
                throw new BelroDorSkipException("Not found, skipped.");
            }

            // Counted before filtering, so the final message can report how many results were
            // removed.
            var totalResultCount = testResult.GetTestResultCount();
            testResult = Filter(testResult, context);

            if (testResult == null)
            {
                throw new SkipFromConflictException($"Found {totalResultCount} results, but all were filtered out because they are marked as \"not executed\" and 'publishTestResults/includeNotExecutedTests' is not set to 'true', skip.");
            }

            // MatchedResults is shared by all match tasks. A second test case with the same id is
            // reported with a specific error code here, before Add would fail on the duplicate
            // key.
            if (_publishTestResultContext.MatchedResults.ContainsKey(_testCaseId))
            {
                throw new BelroDorException(ErrorCode.LocalTestCaseHasMultipleMatchingResults, $"Test result for test case id {_testCaseId} has already been registered. Is this a duplicate test case tag?");
            }

            // All on an empty TestPoints list is true, so with validation on and no test points,
            // every matched case takes this branch.
            if (_publishTestResultContext.PerformTestPointValidation &&
                _publishTestResultContext.TestPoints.All(tp => !tp.TestCaseIdentifier.Equals(_testCaseId)))
            {
                // Skip and Warning both count the case and skip it, and Warning also traces a
                // warning. Stop fails the task. Any other value falls through and publishing
                // continues.
                switch (context.Settings.Configuration.PublishTestResults.OnTestPointMissing)
                {
                    case OnTestPointMissingHandling.Skip:
                        _publishTestResultContext.FoundButSkippedBecauseNoTestPoint++;
                        throw new BelroDorSkipException($"Found, but Test Suite(s) do not contain the Test Case (forgot to synchronize with push before?). Skipped.");
                    case OnTestPointMissingHandling.Warning:
                        context.Tracer.TraceWarning(
                            WarningCode.PublishTest_TestPointNotFound,
                            $"Found result for Test Case #{_testCaseId} ({LocalArtifact.Name}), but Test Suite(s) do not contain the Test Case " +
                            "(forgot to synchronize with push before?). You can configure the behavior for " +
                            $"this case by setting 'publishTestResults/onTestPointMissing'.",
                            artifactSyncContext:ArtifactSyncContext);
                        _publishTestResultContext.FoundButSkippedBecauseNoTestPoint++;
                        throw new BelroDorSkipException($"Found, but Test Suite(s) do not contain the Test Case. Skipped.");
                    case OnTestPointMissingHandling.Stop:
                        throw new BelroDorException(ErrorCode.TestPointNotMatched, $"Found, but Test Suite(s) do not contain the Test Case (forgot to synchronize with push before?). You can configure the behavior for this case by setting 'publishTestResults/onTestPointMissing'.");
                }
            }

            // Obtained from the analyzer that LocalArtifactAnalyzerProvider picks for this test
            // case.
            ArtifactSyncData sourceData = GetLocalTestCaseSource(ArtifactSyncContext);

            var testCaseResultDetails = new TestCaseResultDetails(testResult, LocalArtifact.AsLocalTestCase(), SourceDocument, sourceData);
            _publishTestResultContext.MatchedResults.Add(_testCaseId, testCaseResultDetails);

            // Recounted after filtering. For example, with 5 before and 3 after,
            // filteredResultCount is 2 and the message reads "Found 5 results, but 2 of them are
            // filtered out."
            var nonfilteredResultCount = testResult.GetTestResultCount();
            var filteredResultCount = totalResultCount - nonfilteredResultCount;

            foreach (var t in testResult.GetFlattenLeafResults())
            {
                // Each argument value is shortened with TrimWithEllipses(12) to keep the verbose
                // line short.
                string argumentsText = t.HasInvocationArguments ? ", Arguments: " + string.Join(",", t.InvocationArguments.Select(dr => dr.Key + "=" + dr.Value.TrimWithEllipses(12))) : "";
                context.Tracer.LogVerbose($"  Found result: {t.GetName()}, {t.Outcome}{argumentsText}");
            }

            // Precedence: any filtered results first, then more than one result, otherwise a plain
            // "Found.".
            context.Tracer.TraceTaskDoneMessage(this, (filteredResultCount > 0 ? $"Found {totalResultCount} results, but {filteredResultCount} of them are filtered out." : nonfilteredResultCount > 1 ? $"Found {nonfilteredResultCount} results." : "Found."), TraceHighlight.Success);

            var trace = isFlacky;
            if (trace)
            {
                context.Tracer.TraceTaskDoneFollowUpMessage(this,"Test is detected as flaky.");
            }
        }

        /// <summary>
        /// Returns testResult unchanged when not-executed results are included or nothing needs
        /// removing. Returns null when the top-level result itself was not executed, which
        /// Synchronize turns into a skip. Otherwise removes the not-executed inner results from the
        /// object returned by Clone, not from testResult.
        /// </summary>
        private LocalTestResult Filter(LocalTestResult testResult, CommandContext context)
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

            // Inner results are only examined when the top-level result counts as executed.
            var innerResultsToRemove = testResult.InnerResults.Where(ir => !IsExecuted(ir)).ToArray();
            if (!innerResultsToRemove.Any())
            {
                return testResult;
            }

            var filteredClone = testResult.Clone();
            filteredClone.InnerResults.RemoveAll(r => innerResultsToRemove.Contains(r));
            return filteredClone;
        }

        /// <summary>
        /// Four outcomes count as not executed; any other outcome counts as executed.
        /// </summary>
        internal static bool IsExecuted(LocalTestResult result)
        {
            return result.Outcome != TestOutcome.NotExecuted &&
                   result.Outcome != TestOutcome.Disconnected &&
                   result.Outcome != TestOutcome.NotRunnable &&
                   result.Outcome != TestOutcome.Pending;
        }

        /// <summary>
        /// Builds analyzer args from the sync context's own local artifact, selects an analyzer
        /// with them and returns its analysis.
        /// </summary>
        protected ArtifactSyncData GetLocalTestCaseSource([NotNull]ArtifactSyncContext artifactSyncContext)
        {
            var args = new LocalArtifactAnalyzerArgs(artifactSyncContext.LocalArtifact.AsLocalTestCase(), artifactSyncContext);
            return LocalArtifactAnalyzerProvider.GetService(args).Analyze(args);
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{LocalArtifact.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
