/*
 * Turns a feature and scenario into a single result from a loaded run. Subclasses supply only the
 * predicates that recognise their runner's test definitions. GetTestResult picks the scenario or
 * outline predicate, and GetMergedResult applies it to every definition that has a primary result.
 * No match gives null, one match is returned unchanged, and several are combined into a new
 * aggregate whose inner results keep the originals after ToInnerResult has let a subclass adjust
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public abstract class OutlineMergingMatcher
    {
        protected abstract MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace);
        protected abstract MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string folder, string defaultNamespace);

        public TestRunUnitTestResult GetTestResult(LocalTestRun localTestRun, string featureName, string scenarioName, string folder, string defaultNamespace, bool isScenarioOutline, BelroDorTracer tracer)
        {
            if (isScenarioOutline)
                return GetScenarioOutlineResult(localTestRun, featureName, scenarioName, folder, defaultNamespace, tracer);
            return GetScenarioResult(localTestRun, featureName, scenarioName, folder, defaultNamespace, tracer);
        }

        private TestRunUnitTestResult GetScenarioResult(LocalTestRun localTestRun, string featureName, string scenarioName, string folder, string defaultNamespace, BelroDorTracer tracer)
        {
            var resultSelector = GetScenarioResultSelector(featureName, scenarioName, folder, defaultNamespace);

            return GetMergedResult(localTestRun, scenarioName, tracer, resultSelector);
        }

        private TestRunUnitTestResult GetScenarioOutlineResult(LocalTestRun localTestRun, string featureName, string scenarioName, string folder, string defaultNamespace, BelroDorTracer tracer)
        {
            var resultSelector = GetScenarioOutlineResultSelector(featureName, scenarioName, folder, defaultNamespace);

            return GetMergedResult(localTestRun, scenarioName, tracer, resultSelector);
        }

        private TestRunUnitTestResult GetMergedResult(LocalTestRun localTestRun, string scenarioName, BelroDorTracer tracer, MatchResultSelector resultSelector)
        {
            var results = localTestRun.TestDefinitions
                .Where(resultSelector.Func)
                .Where(td => td.PrimaryResult != null)
                .ToArray();
            // A miss logs the selector text through the tracer, so the tracer must not be null on
            // this path.
            if (results.Length == 0)
            {
                tracer.LogDebug($"Selector: {resultSelector}");
                return null;
            }
            // A single match is passed through as is, so ToInnerResult and the aggregate name are
            // not applied to it.
            if (results.Length == 1)
                return results[0].PrimaryResult;

            var innerResults = results.Select(td => ToInnerResult(td.PrimaryResult, td)).ToArray();
            // Durations add up with missing ones counted as zero, so 2 s, none and 3 s give 5 s.
            // The span runs from the earliest start to the latest end, and the computer name comes
            // from the first match. Error texts are joined with ';' and stack traces with a '---'
            // line, each prefixed by its inner result's name.
            var aggregateResult = new TestRunUnitTestResult
            {
                ComputerName = innerResults[0].ComputerName,
                Duration = TimeSpan.FromMilliseconds(innerResults.Sum(r => r.Duration?.TotalMilliseconds ?? 0)),
                StartTime = innerResults.Min(r => r.StartTime),
                EndTime = innerResults.Max(r => r.EndTime),
                ExecutionId = Guid.NewGuid().ToString("D"),
                ErrorMessage = AggregateMessage(innerResults, r => r.ErrorMessage, ";"),
                ErrorStackTrace = AggregateMessage(innerResults, r => r.ErrorStackTrace, Environment.NewLine + "---" + Environment.NewLine),
                Name = scenarioName,
                Outcome = AggregateOutcome(innerResults)
            };
            aggregateResult.InnerResults.AddRange(innerResults);

            return aggregateResult;
        }

        protected virtual TestRunUnitTestResult ToInnerResult(TestRunUnitTestResult innerResult, TestRunUnitTestDefinition testDefinition)
        {
            return innerResult;
        }

        /// <summary>
        /// A lower index in OutcomePriorities means a higher priority. An outcome missing from the
        /// list gets index -1 and so outranks every listed one.
        /// </summary>
        private bool IsHigherPriority(TestOutcome outcome, TestOutcome aggregatedOutcome)
        {
            return OutcomePriorities.IndexOf(outcome) < OutcomePriorities.IndexOf(aggregatedOutcome);
        }

        private TestOutcome AggregateOutcome(TestRunUnitTestResult[] testResults)
        {
            // Starts from Unknown, the last entry, so any listed outcome replaces it. Inputs
            // Passed and Failed give Failed, because Failed sits at index 1 and Passed at 8.
            return testResults.Aggregate(TestOutcome.Unknown, (outcome, result) => IsHigherPriority(result.Outcome, outcome) ? result.Outcome : outcome);
        }

        private string AggregateMessage(IEnumerable<TestRunUnitTestResult> testResults, Func<TestRunUnitTestResult, string> selector, string separator)
        {
            // Results whose selected text is null are skipped, while an empty string is still
            // included. The result is null when none remain.
            var messages = testResults.Where(tr => selector(tr) != null).Select(tr => tr.Name + ": " + selector(tr)).ToArray();
            if (messages.Length == 0)
                return null;

            return string.Join(separator, messages);
        }

        private static readonly List<TestOutcome> OutcomePriorities = new List<TestOutcome>
        {
            TestOutcome.Min,
            TestOutcome.Failed,
            TestOutcome.Timeout,
            TestOutcome.Aborted,
            TestOutcome.Inconclusive,
            TestOutcome.PassedButRunAborted,
            TestOutcome.Disconnected,
            TestOutcome.Warning,
            TestOutcome.Passed,
            TestOutcome.Completed,
            TestOutcome.InProgress,
            TestOutcome.NotRunnable,
            TestOutcome.NotExecuted,
            TestOutcome.Pending,
            TestOutcome.Unknown
        };
    }
}
