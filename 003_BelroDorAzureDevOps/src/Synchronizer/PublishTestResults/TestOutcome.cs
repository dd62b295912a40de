/*
 * Outcome codes numbered differently from AzureDevOpsTestOutcome, e.g. Passed is 10 here but 2
 * there, so converting between the two needs a mapping rather than a cast.
 */
namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public enum TestOutcome
    {
        Error = 0,

        Failed = 1,

        Timeout = 2,

        Aborted = 3,

        Inconclusive = 4,

        PassedButRunAborted = 5,

        NotRunnable = 6,

        NotExecuted = 7,

        Disconnected = 8,

        Warning = 9,

        Passed = 10,

        Completed = 11,

        InProgress = 12,

        Pending = 13,

        /// <summary>
        /// Numbering jumps from 13 to 20, and Unknown sits at 100.
        /// </summary>
        NotApplicable = 20,

        NotImpacted = 21,

        Unknown = 100
    }
}
