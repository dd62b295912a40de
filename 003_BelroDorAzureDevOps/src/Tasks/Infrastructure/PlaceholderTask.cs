/*
 * A no-op task that completes at once and never runs after a quit. It marks a position in the
 * queue that other tasks can be inserted before.
 */
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Tasks.Infrastructure
{
    public class PlaceholderTask : IPlaceholderTask
    {
        public int Level { get; }

        public bool RunForFailedAndQuit => false;

        public override string ToString() => GetType().Name;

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
