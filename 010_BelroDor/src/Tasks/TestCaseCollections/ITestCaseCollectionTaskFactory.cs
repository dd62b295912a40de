/*
 * Decides whether a synchronization must update test case collections and creates the tasks that
 * do it.
 */
using System.Collections.Generic;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.TestCaseCollections
{
    public interface ITestCaseCollectionTaskFactory
    {
        bool ShouldUpdateTestCaseCollections(SynchronizationContext context);
        IEnumerable<IBelroDorTask> CreateTestCaseCollectionTasks(SynchronizationContext context);
    }
}
