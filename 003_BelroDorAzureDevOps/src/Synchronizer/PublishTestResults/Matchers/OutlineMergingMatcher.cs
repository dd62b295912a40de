/*
 * Provides the shared lookup for the test-runner matchers. A subclass supplies one selector for
 * plain scenarios and one for scenario outlines, and this base runs the chosen selector over every
 * definition of the local run. Definitions without any result are dropped. No hit yields null and
 * a trace entry, one hit returns its result unchanged, and several hits are merged into one new
 * result that holds them as inner results.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using System;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults.Matchers
{
    public abstract class OutlineMergingMatcher
    {
        protected abstract MatchResultSelector GetScenarioResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace);
        protected abstract MatchResultSelector GetScenarioOutlineResultSelector(string featureName, string scenarioName, string featureFilePath, string defaultNamespace);

        /// <summary>
        /// isScenarioOutline only decides which selector the subclass builds; both paths then share
        /// the same merging.
        /// </summary>
        public TestRunUnitTestResult GetTestResult(LocalTestRun localTestRun, string featureName, string scenarioName, string featureFilePath, string defaultNamespace, bool isScenarioOutline, BelroDorTracer tracer)
        {
            if (isScenarioOutline)
                return GetScenarioOutlineResult(localTestRun, featureName, scenarioName, featureFilePath, defaultNamespace, tracer);
            else
                return GetScenarioResult(localTestRun, featureName, scenarioName, featureFilePath, defaultNamespace, tracer);
        }

        private TestRunUnitTestResult GetScenarioResult(LocalTestRun localTestRun, string featureName, string scenarioName, string featureFilePath, string defaultNamespace, BelroDorTracer tracer)
        {
            MatchResultSelector resultSelector = GetScenarioResultSelector(featureName, scenarioName, featureFilePath, defaultNamespace);
            return GetMergedResult(localTestRun, scenarioName, tracer, resultSelector);
        }

        private TestRunUnitTestResult GetScenarioOutlineResult(LocalTestRun localTestRun, string featureName, string scenarioName, string featureFilePath, string defaultNamespace, BelroDorTracer tracer)
        {
            MatchResultSelector resultSelector = GetScenarioOutlineResultSelector(featureName, scenarioName, featureFilePath, defaultNamespace);
            return GetMergedResult(localTestRun, scenarioName, tracer, resultSelector);
        }

        private TestRunUnitTestResult GetMergedResult(LocalTestRun localTestRun, string scenarioName, BelroDorTracer tracer, MatchResultSelector resultSelector)
        {
            TestRunUnitTestDefinition[] testResults = localTestRun.TestDefinitions
                .Where(resultSelector.Func)
                .Where(td => td.PrimaryResult != null)
                .ToArray();

            // The selector text is logged so the trace shows which criteria found nothing.
            if (testResults.Length == 0)
            {
                tracer.LogDebug($"Selector: {resultSelector}", null);
                return null;
            }

            // A single match is returned as the original object, not wrapped, so it has no added
            // inner results and keeps its own name.
            if (testResults.Length == 1)
                return testResults[0].PrimaryResult;

            // Inner results are named first because AggregateMessage prefixes each message with
            // the result name.
            TestRunUnitTestResult[] innerResults = testResults.Select(td => ToInnerResult(td.PrimaryResult, td)).ToArray();
            // Duration sums the inner durations, counting missing ones as zero. StartTime and
            // EndTime take the earliest and latest values, and LINQ's Min and Max over nullable
            // values skip nulls. The merged result gets a fresh execution id and the scenario
            // name.
            TestRunUnitTestResult mergedResult = new TestRunUnitTestResult
            {
                ComputerName = innerResults[0].ComputerName,
                Duration = TimeSpan.FromMilliseconds(innerResults.Sum(r => r.Duration?.TotalMilliseconds ?? 0)),
                StartTime = innerResults.Min(r => r.StartTime),
                EndTime = innerResults.Max(r => r.EndTime),
                ExecutionId = Guid.NewGuid().ToString("D"),
                ErrorMessage = AggregateMessage(innerResults, r => r.ErrorMessage, ";"),
                ErrorStackTrace = AggregateMessage(innerResults, r => r.ErrorStackTrace, Environment.NewLine + "---" + Environment.NewLine),

                Name = scenarioName,
                Outcome = AggregateOutcome(innerResults),
            };
            mergedResult.InnerResults.AddRange(innerResults);
            return mergedResult;
        }

        /// <summary>
        /// Gives an unnamed result the definition's name, cloning it first so the object held by
        /// the definition is left unchanged. Subclasses can override this to add more to the name.
        /// </summary>
        protected virtual TestRunUnitTestResult ToInnerResult(TestRunUnitTestResult innerResult, TestRunUnitTestDefinition testDefinition)
        {
            if (innerResult.Name == null)
            {
                innerResult = innerResult.Clone();
                innerResult.Name = testDefinition.Name;
            }
            return innerResult;
        }

        private readonly TestOutcomeAggregator _testOutcomeAggregator = new TestOutcomeAggregator();
        /// <summary>
        /// Delegates to TestOutcomeAggregator, which keeps the outcome ranked highest in its
        /// priority list. For Passed, Failed and Passed, the merged outcome is Failed.
        /// </summary>
        private TestOutcome AggregateOutcome(TestRunUnitTestResult[] testResults)
        {
            return _testOutcomeAggregator.AggregateOutcome(testResults.Select(tr => tr.Outcome));
        }

        private string AggregateMessage(System.Collections.Generic.IEnumerable<TestRunUnitTestResult> testResults, Func<TestRunUnitTestResult, string> selector, string separator)
        {
            // Results whose selected text is null are skipped, and the rest are written as "name:
            // text". With none left, the merged field stays null rather than becoming an empty
            // string.
            string[] resultsWithMessage = testResults.Where(tr => selector(tr) != null).Select(tr => $"{tr.Name}: {selector(tr)}").ToArray();
            if (resultsWithMessage.Length == 0)
                return null;
            return string.Join(separator, resultsWithMessage);
        }
    }
}
