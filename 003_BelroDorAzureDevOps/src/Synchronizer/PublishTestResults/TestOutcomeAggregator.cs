using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults {
    // Some of the test runners does not report a BDD scenario directly but only its technical tests. This class
    // helps to merge these to get the result of the scenario.
    public class TestOutcomeAggregator {
        private static readonly List<TestOutcome> OutcomePriorities = new List<TestOutcome> {
            TestOutcome.Error,
            TestOutcome.Failed,
            TestOutcome.Timeout,
            TestOutcome.Aborted,
            TestOutcome.PassedButRunAborted,
            TestOutcome.Disconnected,
            TestOutcome.Warning,
            TestOutcome.Inconclusive,
            TestOutcome.Passed,
            TestOutcome.Completed,
            TestOutcome.InProgress,
            TestOutcome.Pending,
            TestOutcome.NotRunnable,
            TestOutcome.NotImpacted,
            TestOutcome.NotApplicable,
            TestOutcome.NotExecuted,
            TestOutcome.Unknown,
        };

        /// <summary>
        /// Lower index means worse outcome. An outcome missing from the list gets index -1 and
        /// would therefore beat every listed outcome.
        /// </summary>
        private bool IsHigherPriority(TestOutcome outcome, TestOutcome aggregatedOutcome) {
            return OutcomePriorities.IndexOf(outcome) < OutcomePriorities.IndexOf(aggregatedOutcome);
        }

        /// <summary>
        /// Seeded with Unknown, the last entry, so an empty sequence yields Unknown. For example,
        /// Passed and Failed give Failed, and Passed and NotExecuted give Passed.
        /// </summary>
        public TestOutcome AggregateOutcome(IEnumerable<TestOutcome> outcomes) {
            return outcomes.Aggregate(TestOutcome.Unknown, (aggregatedOutcome, outcome) => IsHigherPriority(outcome, aggregatedOutcome) ? outcome : aggregatedOutcome);
        }
    }
}
