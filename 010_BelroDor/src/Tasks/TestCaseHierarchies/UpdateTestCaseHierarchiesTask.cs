/*
 * Queues the test case hierarchy tasks built by the factory, or returns Skipped when the factory
 * says no update is needed. A static check answers the same question by resolving the factory from
 * the context's object container.
 */
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.TestCaseHierarchies
{
    [BelroDorTask(TaskExecutionOrder.Explicit, OnDemandResolved = true)]
    public class UpdateTestCaseHierarchiesTask : BelroDorTaskBase
    {
        private ITestCaseHierarchyTaskFactory _testCaseHierarchyTaskFactory;

        public override TaskResult Perform(CommandContext context)
        {
            if (!_testCaseHierarchyTaskFactory.ShouldUpdateTestCaseHierarchies(context))
            {
                return TaskResult.Skipped;
            }

            // Each task is enqueued as next, so walking the list backwards leaves the factory's
            // first task at the front of the queue.
            foreach (IBelroDorTask task in _testCaseHierarchyTaskFactory.CreateTestCaseHierarchyTasks(context).Reverse())
            {
                context.TaskQueue.EnqueueTaskAsNext(task);
            }

            return TaskResult.Completed;
        }

        public static bool ShouldUpdateTestCaseCollections(CommandContext context)
        {
            return context.ObjectContainer.Resolve<ITestCaseHierarchyTaskFactory>().ShouldUpdateTestCaseHierarchies(context);
        }
    }
}
