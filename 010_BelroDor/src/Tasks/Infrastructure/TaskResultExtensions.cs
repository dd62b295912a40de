namespace BelroDor.Tasks.Infrastructure
{
    public static class TaskResultExtensions
    {
        /// <summary>
        /// Relies on enum ordering: every result at or after StoppingFailures
        /// stops further runs.
        /// </summary>
        public static bool IsStoppingError(this TaskResult taskResult)
        {
            return taskResult >= TaskResult.StoppingFailures;
        }
    }
}
