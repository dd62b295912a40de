/*
 * Reduces a set of test outcomes to the single most severe one. Severity is the position in
 * OutcomePriorities, and the lower index wins.
 */
using System.Collections.Generic;
using System.Linq;
using BelroDor.PublishTestResults;

namespace BelroDor.Tasks.PublishTestResults
{
    public class TestOutcomeAggregator
    {
        /// <summary>
        /// Earlier entries outrank later ones, with Error first and Unknown last. An outcome absent
        /// from this list gets index -1 from IndexOf and so outranks every listed entry.
        /// </summary>
        private static readonly List<TestOutcome> OutcomePriorities = new List<TestOutcome>
        {
            // error
            TestOutcome.Error,
            TestOutcome.Failed,
            TestOutcome.UnexpectedPassIgnored,
            TestOutcome.UnexpectedPass,
            TestOutcome.Failed_InconsistentTestRunners,
            TestOutcome.Failed_ManualResultExists,

            // failure
            TestOutcome.Inconclusive,
            TestOutcome.NA,
            
            // warning
            TestOutcome.Warning,
            TestOutcome.Syncing,
            TestOutcome.Error_SyncFailed,
            TestOutcome.Skipped,
            TestOutcome.NotExecuted,

            // success
            TestOutcome.Success_ManualPass,
            TestOutcome.Success_ManualPass_Passed,
            TestOutcome.Success,

            TestOutcome.Unknown
        };

        private bool IsHigherPriority(TestOutcome outcome, TestOutcome aggregatedOutcome)
        {
            return OutcomePriorities.IndexOf(outcome) < OutcomePriorities.IndexOf(aggregatedOutcome);
        }

        public TestOutcome AggregateOutcome(IEnumerable<TestOutcome> outcomes)
        {
            // The fold starts from Unknown, the lowest entry, so an empty input yields Unknown.
            // For example, Success, Failed, Skipped gives Failed. On ties the earlier outcome is
            // kept.
            return outcomes.Aggregate(TestOutcome.Unknown, (aggregatedOutcome, outcome) => IsHigherPriority(outcome, aggregatedOutcome) ? outcome : aggregatedOutcome);
        }
    }
}
