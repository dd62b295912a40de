/*
 * A task that does nothing and completes at once; its queue position serves as an anchor for
 * TaskQueue.EnqueueTasksBefore.
 */
namespace BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure
{
    public class PlaceholderTask : IPlaceholderTask
    {
        public int Level { get; }

        public override string ToString()
        {
            return GetType().Name;
        }

        public PlaceholderTask(int level)
        {
            Level = level;
        }

        public TaskResult Perform(SynchronizationContext context)
        {
            return TaskResult.Completed;
        }
    }
}
