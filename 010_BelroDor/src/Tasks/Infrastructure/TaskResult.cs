/*
 * Task outcomes, from NotExecuted through warnings and failures to cancellation, unhandled and
 * configuration errors.
 */
namespace BelroDor.Tasks.Infrastructure
{
    public enum TaskResult
    {
        NotExecuted,
        Completed,
        Skipped,
        CompletedWithWarning,
        ContinuableFailures,
        FailedOnWarning,
        AuxiliaryAssetError,
        WorkItemSynchronizationError,
        StoppingFailures,
        FailedAndQuit,
        Cancelled,
        UnhandledError,
        ConfigurationError
    }
}
