/*
 * A prepare step for publishing test results, with two placeholder tasks at the Project level
 * nested inside the interface.
 */
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.PublishTestResults
{
    public interface IPreparePublishTestResultsTask : IBelroDorTask
    {
        public class PreparePublishTestResultsPlaceholderTask() : PlaceholderTask(TaskLevels.Project);

        public class PostPreparePublishTestResultsPlaceholderTask() : PlaceholderTask(TaskLevels.Project);
    }
}
