/*
 * Enqueues test case collection tasks from a factory to run right after this task, but only when
 * the factory says collections need updating; otherwise it reports Skipped.
 */
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.TestCaseCollections
{
    [BelroDorTask(ParallelizableTasksOrder.UpdateTestCaseCollections, OnDemandResolved = true)]
    public class UpdateTestCaseCollectionsTask : BelroDorTaskBase
    {
        private readonly ITestCaseCollectionTaskFactory _testCaseCollectionTaskFactory;

        public UpdateTestCaseCollectionsTask(ITestCaseCollectionTaskFactory testCaseCollectionTaskFactory)
        {
            _testCaseCollectionTaskFactory = testCaseCollectionTaskFactory;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            if (!_testCaseCollectionTaskFactory.ShouldUpdateTestCaseCollections(context))
            {
                return TaskResult.Skipped;
            }

            // Each task is inserted as the next one to run, so enqueuing in reverse keeps the
            // factory's order. For example, A, B, C are enqueued as C, B, A and then run as A, B,
            // C.
            foreach (var testCaseCollectionTask in _testCaseCollectionTaskFactory.CreateTestCaseCollectionTasks(context).Reverse())
            {
                context.TaskQueue.EnqueueTaskAsNext(testCaseCollectionTask);
            }

            return TaskResult.Completed;
        }

        /// <summary>
        /// This static variant resolves the factory from the context's container, so callers can
        /// run the same check without an instance of the task.
        /// </summary>
        public static bool ShouldUpdateTestCaseCollections(SynchronizationContext context)
        {
            var testCaseCollectionTaskFactory = context.ObjectContainer.Resolve<ITestCaseCollectionTaskFactory>();
            return testCaseCollectionTaskFactory.ShouldUpdateTestCaseCollections(context);
        }
    }
}
