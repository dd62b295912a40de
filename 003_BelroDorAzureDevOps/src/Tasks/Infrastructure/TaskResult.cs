namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    /// <summary>
    /// Execution result of a task
    /// </summary>
    public enum TaskResult
    {
        /// <summary>
        /// Not executed
        /// </summary>
        NotExecuted,

        /// <summary>
        /// Executed ok
        /// </summary>
        Completed,

        /// <summary>
        /// Executed but no performed because of missing requirements (such as parameters)
        /// </summary>
        Skipped,

        /// <summary>
        /// Ececuted but there were some minor warnings.
        /// The task run continues, but the overall result of the the whole run will be marked with warnings.
        /// </summary>
        CompletedWithWarning,

        /// <summary>
        /// Error occured, but the task could be continued. This will typically result in a non-successfull overall run, but other tasks are not affected
        /// sharing the same context.
        /// </summary>
        FailedAndContinue,

        /// <summary>
        /// Error occured and the task run should be stopped. This will typically result in a non-successfull overall run.
        /// </summary>
        FailedAndQuit,

        /// <summary>
        /// Some unexpected error, an exception was thrown during the execution
        /// </summary>
        UnhandledError,

        /// <summary>
        /// Configuration error, such as a missing connection parameter
        /// </summary>
        ConfigurationError
    }
}
