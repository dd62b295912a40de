namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    /// <summary>
    /// A synchronization task
    /// </summary>
    public interface IBelroDorTask
    {
        /// <summary>
        /// Returns the Level of the task to where to register (<see cref="TaskLevels"/> contains some predefined levels)
        /// </summary>
        int Level { get; }

        /// <summary>
        /// Specifies if the task should take part in execution if the main task was <see cref="TaskResult.FailedAndQuit"/>
        /// </summary>
        bool RunForFailedAndQuit { get; }

        /// <summary>
        /// Executes the task
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        TaskResult Perform(Synchronization.SynchronizationContext context);
    }
}
