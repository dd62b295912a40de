/*
 * Picks the local test results that belong to one local test case and folds them into a single
 * LocalTestResult. The matcher supplies a selector and, for data-driven tests, invocation
 * arguments, and ReRunAnalyzer then merges re-runs. If more than one result remains, or the test
 * is data-driven, a synthetic parent result is built over them. Its outcome comes from
 * TestOutcomeAggregator. It returns null when nothing matches; matchingRules and isFlaky report
 * the selector's diagnostics and the re-run verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Tracing;

namespace BelroDor.Tasks.PublishTestResults
{
    public class TestResultMatcherService
    {
        private ReRunAnalyzer _reRunAnalyzer;
        private readonly TestOutcomeAggregator _testOutcomeAggregator;

        public TestResultMatcherService(ReRunAnalyzer _reRunAnalyzer)
        {
            this._reRunAnalyzer = _reRunAnalyzer;
            _testOutcomeAggregator = new TestOutcomeAggregator();
        }

        public LocalTestResult GetTestResult(ITestRunnerResultMatcher testRunnerResultMatcher, ILocalTestCase localTestCase, ISourceDocument sourceDocument, TestRunnerResultMatcherArgs args, out string matchingRules, out bool isFlaky)
        {
            isFlaky = false;
            LocalTestRun localTestRun = args.LocalTestRun;
            IBelroDorTracer tracer = args.Tracer;
            MatchResultSelector testResultSelector = testRunnerResultMatcher.GetLocalTestCaseResultSelector(localTestCase, sourceDocument, args);
            matchingRules = testResultSelector.DiagMessage;
            tracer.LogVerbose("Test result selector: " + testResultSelector.DiagMessage, null);
            // The selector's predicate filters the whole run; with zero matches the method returns
            // null and isFlaky stays false.
            LocalTestResult[] source = localTestRun.TestResults.Where(testResultSelector.Func).ToArray();
            if (source.Length == 0)
            {
                return null;
            }

            // Derive InvocationArguments data for test identification from its name,
            // if the test runner didn't set the information using properties or traits.
            foreach (LocalTestResult testResult in source)
            {
                // Arguments are filled in before re-run detection because ReRunAnalyzer groups by
                // name plus arguments; a null answer leaves the result unchanged.
                if (localTestCase.IsDataDrivenTest() && !testResult.HasInvocationArguments)
                {
                    IDictionary<string, string> invocationArguments = testRunnerResultMatcher.GetInvocationArguments(testResult, localTestCase, sourceDocument, args);
                    if (invocationArguments != null)
                    {
                        testResult.InvocationArguments = invocationArguments;
                    }
                }
            }

            if (source.Length == 1)
            {
                LocalTestResult localTestResult = source[0];
                // A single match is returned as is when it already has inner results or the test
                // is not data-driven. A single data-driven result without inner results still goes
                // through aggregation, so it gets a parent.
                if (localTestResult.InnerResults.Any() || !localTestCase.IsDataDrivenTest())
                {
                    return localTestResult;
                }
            }

            var testResults = source.Select(ToInnerResult).ToArray();

            var flakyTestOutcome = args.CommandContext.Settings.Configuration.PublishTestResults.FlakyTestOutcome;
            // testResults is replaced by the re-run-aggregated array, which can be shorter than
            // source.
            testResults = _reRunAnalyzer.DetectReRuns(testResults, localTestCase.Name, localTestCase.IsDataDrivenTest(), flakyTestOutcome, tracer, out isFlaky);

            // For example, three re-runs of a non-data-driven test collapse to one aggregated
            // result, which is returned directly.
            if (testResults.Length == 1 && !localTestCase.IsDataDrivenTest())
            {
                return testResults[0];
            }
            
            // Duration sums the inner durations, with missing ones counted as zero. The time span
            // runs from the earliest start to the latest end, and the computer name comes from the
            // first result.
            LocalTestResult rs = new LocalTestResult
            {
                ComputerName = testResults[0].ComputerName,
                Duration = TimeSpan.FromMilliseconds(testResults.Sum(r => r.Duration?.TotalMilliseconds ?? 0)),
                StartTime = testResults.Min(r => r.StartTime),
                EndTime = testResults.Max(r => r.EndTime),
                ErrorMessage = this.AggregateMessage(testResults, (LocalTestResult r) => r.ErrorMessage, ";"),
                ErrorStackTrace = this.AggregateMessage(testResults, (LocalTestResult r) => r.ErrorStackTrace, Environment.NewLine + "---" + Environment.NewLine),
                Name = localTestCase.Name,
                Outcome = this.AggregateOutcome(testResults)
            };
            rs.InnerResults.AddRange(testResults);
            return rs;
        }

        /// <summary>
        /// Results without a name are cloned before naming, so the run's own object keeps its null
        /// Name; named results come back as the same instance.
        /// </summary>
        protected virtual LocalTestResult ToInnerResult(LocalTestResult innerResult)
        {
            if (innerResult.Name == null)
            {
                innerResult = innerResult.Clone();
                innerResult.Name = innerResult.GetTestName();
            }
            return innerResult;
        }

        private TestOutcome AggregateOutcome(LocalTestResult[] testResults)
        {
            return _testOutcomeAggregator.AggregateOutcome(testResults.Select(tr => tr.Outcome));
        }

        private string AggregateMessage(IEnumerable<LocalTestResult> testResults, Func<LocalTestResult, string> selector,
            string separator)
        {
            // Only non-null messages are kept, each prefixed with its result name, e.g. 'A:
            // boom;B: timeout'. When there are none, the field stays null rather than an empty
            // string.
            string[] array = testResults.Where(tr => selector(tr) != null).Select(tr => tr.Name + ": " + selector(tr)).ToArray();
            if (array.Length == 0)
            {
                return null;
            }
            return string.Join(separator, array);
        }
    }
}
