/*
 * A marker task that runs at initialization and only returns Completed; its ToString returns the
 * plain type name.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks
{
    [BelroDorTask(TaskExecutionOrder.Initialization)]
    public class SyncStartEventTask : BelroDorTaskBase
    {
        public override string ToString()
        {
            return GetType().Name;
        }

        public override TaskResult Perform(CommandContext context)
        {
            return TaskResult.Completed;
        }
    }
}
