/*
 * Exposes the Azure DevOps test case hierarchy tasks through the task factory interface by handing
 * both the check and the task creation to static members of AdoUpdateTestCaseHierarchyTask.
 */
using System.Collections.Generic;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.TestCaseHierarchies;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    public class AdoTestCaseHierarchyTaskFactory : ITestCaseHierarchyTaskFactory
    {
        public bool ShouldUpdateTestCaseHierarchies(CommandContext context)
        {
            return AdoUpdateTestCaseHierarchyTask.ShouldUpdateTestCaseHierarchies(context);
        }

        public IEnumerable<IBelroDorTask> CreateTestCaseHierarchyTasks(CommandContext context)
        {
            // The check runs again here, so callers get an empty sequence when hierarchies should
            // not be updated. Because this is an iterator, nothing runs until the sequence is
            // enumerated.
            if (AdoUpdateTestCaseHierarchyTask.ShouldUpdateTestCaseHierarchies(context))
            {
                foreach (var task in AdoUpdateTestCaseHierarchyTask.CreateTestCaseHierarchyTasks(context))
                {
                    yield return task;
                }
            }
        }
    }
}
