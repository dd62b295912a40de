using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.LocalTestCaseProcessing;

// This task has the only purpose that waiting for its completion warrants that the previous (parent) task has also been completed
// this is used to force the completion of requirement synchronization before the local test case tasks are enqueued, e.g. for removing local test cases
public class PostSynchronizationPlaceholderTask : PlaceholderTask
{
    /// <summary>
    /// The value 3 passed to the base is kept as given; waiting on this task only serves to ensure
    /// its parent task has completed.
    /// </summary>
    public PostSynchronizationPlaceholderTask() : base(3) { }
}
