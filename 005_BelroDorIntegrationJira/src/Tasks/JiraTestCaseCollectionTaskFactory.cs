/*
 * Jira's test case collection step does nothing. ShouldUpdateTestCaseCollections always returns
 * false, and CreateTestCaseCollectionTasks always yields an empty sequence, whatever context is
 * passed.
 */
#nullable enable
using System.Collections.Generic;
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Tasks;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.TestCaseCollections;

namespace BelroDor.Integration.Jira.Tasks
{
    public class JiraTestCaseCollectionTaskFactory : ITestCaseCollectionTaskFactory
    {
        public bool ShouldUpdateTestCaseCollections(SynchronizationContext context) => false;

        public IEnumerable<IBelroDorTask> CreateTestCaseCollectionTasks(SynchronizationContext context) =>
            Enumerable.Empty<IBelroDorTask>();
    }
}
