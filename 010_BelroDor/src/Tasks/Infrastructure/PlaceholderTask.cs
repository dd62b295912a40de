/*
 * A task that does nothing and marks a fixed position in TaskQueue. Other tasks are inserted
 * before it, and running it just reports Completed.
 */
using BelroDor.Synchronization;

namespace BelroDor.Tasks.Infrastructure
{
    public class PlaceholderTask : IPlaceholderTask
    {
        public int Level { get; }

        public bool RunForFailedAndQuit => false;

        public override string ToString()
        {
            return GetType().Name;
        }

        public PlaceholderTask(int level)
        {
            Level = level;
        }

        public TaskResult Perform(CommandContext context)
        {
            return TaskResult.Completed;
        }
    }
}
