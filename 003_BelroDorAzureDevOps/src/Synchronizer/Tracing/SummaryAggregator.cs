/*
 * Counts synchronized, failed and skipped scenarios, plus the tests within synchronized ones, and
 * collects warning messages for a run summary. All counters only grow.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public class SummaryAggregator
    {
        public int SynchronizedTests { get; private set; }
        public int SynchronizedScenarios { get; private set; }
        public int SkippedScenarios { get; private set; }
        public int FailedScenarios { get; private set; }

        /// <summary>
        /// Out-of-scope scenarios are not counted here.
        /// </summary>
        public int ProcessedScenarios => SynchronizedScenarios + FailedScenarios + SkippedScenarios;

        public bool HasErrors => FailedScenarios > 0;
        public bool HasSynchronized => SynchronizedScenarios > 0;
        public bool HasWarnings => _warningMessages.Any();
        public bool HasSkipped => SkippedScenarios > 0;

        private readonly List<string> _warningMessages = new List<string>();
        /// <summary>
        /// Duplicates are stored but removed on read, so the same warning registered twice appears
        /// once.
        /// </summary>
        public string[] WarningMessages => _warningMessages.Distinct().ToArray();

        /// <summary>
        /// Two calls with 3 tests each give 2 synchronized scenarios and 6 synchronized tests.
        /// </summary>
        public void IncrementSynchronized(int tests)
        {
            SynchronizedScenarios++;
            SynchronizedTests += tests;
        }

        public void IncrementFailed()
        {
            FailedScenarios++;
        }

        public void IncrementSkipped()
        {
            SkippedScenarios++;
        }

        /// <summary>
        /// Out-of-scope scenarios are accepted but not counted.
        /// </summary>
        public void IncrementOutOfScope()
        {
        }

        public void RegisterWarning(string warningMessage)
        {
            _warningMessages.Add(warningMessage);
        }
    }
}
