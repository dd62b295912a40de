/*
 * Outcome codes matching Azure DevOps test result outcomes, numbered 0 to 14.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public enum AzureDevOpsTestOutcome
    {
        Unspecified = 0,
        None = 1,
        Passed = 2,
        Failed = 3,
        Inconclusive = 4,
        Timeout = 5,
        Aborted = 6,
        Blocked = 7,
        NotExecuted = 8,
        Warning = 9,
        Error = 10,
        NotApplicable = 11,
        Paused = 12,
        InProgress = 13,
        /// <summary>
        /// MaxValue and NotImpacted both equal 14, so the value 14 alone cannot tell which one was
        /// meant.
        /// </summary>
        MaxValue = 14,
        NotImpacted = 14
    }
}
