/*
 * Decides from the command context whether test case hierarchies need updating, and creates the
 * tasks that do it.
 */
using System.Collections.Generic;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;

namespace BelroDor.Tasks.TestCaseHierarchies
{
    public interface ITestCaseHierarchyTaskFactory
    {
        bool ShouldUpdateTestCaseHierarchies(CommandContext context);
        IEnumerable<IBelroDorTask> CreateTestCaseHierarchyTasks(CommandContext context);
    }
}
