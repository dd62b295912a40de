using Microsoft.TeamFoundation.TestManagement.WebApi;

// ReSharper disable once CheckNamespace
namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    /// <summary>
    /// Test results that can be set to AZDO
    /// </summary>
    public enum AzureDevOpsTestOutcome
    {
        /// <summary>
        /// Outcome of test result unknown i.e. there is no concept of pass or fail on TCM side.
        /// </summary>
        Unspecified = TestOutcome.Unspecified,
        /// <summary>
        /// This value is reserved for test result in progress.
        /// </summary>
        None = TestOutcome.None,
        /// <summary>
        /// ResultOutcome.Passed.
        /// </summary>
        Passed = TestOutcome.Passed,
        /// <summary>
        /// ResultOutcome.Failed.
        /// </summary>
        Failed = TestOutcome.Failed,
        /// <summary>
        /// ResultOutcome.Inconclusive.
        /// </summary>
        Inconclusive = TestOutcome.Inconclusive,
        /// <summary>
        /// ResultOutcome.Timeout.
        /// </summary>
        Timeout = TestOutcome.Timeout,
        /// <summary>
        /// ResultOutcome.Aborted.
        /// </summary>
        Aborted = TestOutcome.Aborted,
        /// <summary>
        /// ResultOutcome.Blocked.
        /// </summary>
        Blocked = TestOutcome.Blocked,
        /// <summary>
        /// ResultOutcome.NotExecuted.
        /// </summary>
        NotExecuted = TestOutcome.NotExecuted,
        /// <summary>
        /// ResultOutcome.Warning.
        /// </summary>
        Warning = TestOutcome.Warning,
        /// <summary>
        /// ResultOutcome.Error.
        /// </summary>
        Error = TestOutcome.Error,
        /// <summary>
        /// ResultOutcome.NotApplicable.
        /// </summary>
        NotApplicable = TestOutcome.NotApplicable,
        /// <summary>
        /// ResultOutcome.Paused.
        /// </summary>
        Paused = TestOutcome.Paused,          
        /// <summary>
        /// ResultOutcome.InProgress.
        /// </summary>
        InProgress = TestOutcome.InProgress,      
        /// <summary>
        /// ResultOutcome.MaxValue.
        /// </summary>
        MaxValue = TestOutcome.MaxValue,
        /// <summary>
        /// Special value indicating that TCM resultoutcome is set to notimpacted. Same as MaxValue.
        /// </summary>
        NotImpacted = MaxValue
    }
}
