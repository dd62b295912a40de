/*
 * Tasks return a TaskResult from Perform and declare a Level drawn from TaskLevels, which runs
 * from 0 for Main through Server, Project and Feature up to 4 for Scenario.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    public interface IBelroDorTask
    {
        int Level { get; }
        TaskResult Perform(SynchronizationContext context);
    }

    public static class TaskLevels
    {
        public const int Main = 0;
        public const int Server = 1;
        public const int Project = 2;
        public const int Feature = 3;
        public const int Scenario = 4;
    }

    public enum TaskResult
    {
        /// <summary>
        /// First member, so default(TaskResult) is NotExecuted.
        /// </summary>
        NotExecuted,
        Completed,
        Skipped,
        CompletedWithWarning,
        FailedAndContinue,
        FailedAndQuit,
        ConfigurationError
    }
}
