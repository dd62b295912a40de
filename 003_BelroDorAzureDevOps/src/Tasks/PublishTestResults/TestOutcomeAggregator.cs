/*
 * Reduces a set of test outcomes to the single most severe one. Severity is the position in a
 * fixed list, and an earlier position means more severe.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.PublishTestResults;

namespace BelroDor.AzureDevOps.Tasks.PublishTestResults
{
    public class TestOutcomeAggregator
    {
        /// https://docs.microsoft.com/en-us/visualstudio/test/analyzing-a-test-result-in-the-aggregated-view?view=vs-2019
        private static readonly List<TestOutcome> OutcomePriorities = new List<TestOutcome>()
        {
            // Critical failures (priority 1)
            TestOutcome.Failed, TestOutcome.Error, TestOutcome.Timeout, TestOutcome.NotExecuted, TestOutcome.Disconnected, TestOutcome.Aborted, TestOutcome.Blocked,

            // Warning tests (priority 2)
            TestOutcome.Warning, TestOutcome.Unspecified, TestOutcome.SubResultFailed,

            // Skipped tests (priority 3)
            TestOutcome.NotRunnable, TestOutcome.Skipped, TestOutcome.Ignored, TestOutcome.Pending, TestOutcome.NotDynamicTest, TestOutcome.Inconclusive, 

            // Passed tests (priority 4)
            TestOutcome.Passed,

            // no result
            TestOutcome.None
        };

        bool IsHigherPriority(TestOutcome outcome, TestOutcome aggregatedOutcome)
        {
            // Strict less-than means an outcome with equal priority keeps the one already chosen;
            // an outcome absent from the list gets index -1 and ranks above every listed one.
            return OutcomePriorities.IndexOf(outcome) < OutcomePriorities.IndexOf(aggregatedOutcome);
        }

        /// <summary>
        /// The seed is None, so an empty input yields None. For example, Passed, Skipped, Warning
        /// goes None → Passed → Skipped → Warning, and the result is Warning.
        /// </summary>
        public TestOutcome AggregateOutcome(IEnumerable<TestOutcome> outcomes)
        {
            // aggregation to the maximum priority (minimum)
            return outcomes.Aggregate(TestOutcome.None,
                (aggregatedOutcome, outcome) => IsHigherPriority(outcome, aggregatedOutcome) ? outcome : aggregatedOutcome);
        }
    }
}
