/*
 * A prepare step for re-linking, with a nested Project-level placeholder task.
 */
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.ReLink
{
    public interface IPrepareReLinkTask : IBelroDorTask
    {
        public class PrepareReLinkPlaceholderTask() : PlaceholderTask(TaskLevels.Project);
    }
}
