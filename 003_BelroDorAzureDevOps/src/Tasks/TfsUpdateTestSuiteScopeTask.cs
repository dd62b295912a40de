/*
 * Saves the static test suite after the scenario tasks and handles test cases removed from it. The
 * IsNew and IsDirty values read before saving pick the message: created, updated or up-to-date.
 * Save hands removed test cases to a callback that collects them. Each collected test case is then
 * tagged, given the removed-item source hash and saved with a comment. Errors judged normal by the
 * event tracker end the task with FailedAndContinue, so the run goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks;

[BelroDorTask(2, OnDemandResolved = true)]
public class TfsUpdateTestSuiteScopeTask : BelroDorTaskBase
{
    /// <summary>
    /// Tag appended to test cases that no longer have a synchronized scenario.
    /// </summary>
    private const string REMOVED_TEST_CASE_TAG = "belrodor:removed";
    private readonly StaticTestSuiteSynchronizer _testSuiteSynchronizer;
    private readonly ITestCaseSyncHashCalculator _testCaseSyncHashCalculator;

    public TfsUpdateTestSuiteScopeTask(StaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSyncHashCalculator testCaseSyncHashCalculator)
    {
        _testSuiteSynchronizer = testSuiteSynchronizer;
        _testCaseSyncHashCalculator = testCaseSyncHashCalculator;
    }

    public override TaskResult Perform(SynchronizationContext context)
    {
        if (!TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites(context))
        {
            return TaskResult.Skipped;
        }

        try
        {
            context.Tracer.TraceTaskStartMessage(this, "Updating Azure DevOps test suite...");

            // Read before Save, so the message describes the state that was saved.
            bool wasNew = _testSuiteSynchronizer.IsNew;
            bool wasDirty = _testSuiteSynchronizer.IsDirty;

            var removedTestCases = new List<TestCaseSynchronizer>();
            // Removed test cases are only collected during Save and are tagged afterwards, once
            // the suite message has been traced.
            _testSuiteSynchronizer.Save(removedTestCases.Add);

            if (wasNew)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{_testSuiteSynchronizer.Id} created.");
            }
            else if (wasDirty)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{_testSuiteSynchronizer.Id} updated.");
            }
            else
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{_testSuiteSynchronizer.Id} up-to-date.", TraceHighlight.Neutral);
            }

            HandleRemovedTestCases(removedTestCases, context);

            return TaskResult.Completed;
        }
        catch (Exception ex) when (EventTracker.IsNormalError(ex))
        {
            context.Tracer.TraceTaskDoneMessage(this, "Failed", TraceHighlight.Failed, ex);
            return TaskResult.FailedAndContinue;
        }
    }

    private void HandleRemovedTestCases(List<TestCaseSynchronizer> removedTestCases, SynchronizationContext context)
    {
        if (removedTestCases.Count == 0)
            return;

        context.Tracer.TraceTaskDoneMessage(this, $"The following {removedTestCases.Count} scenarios have been removed from synchronization. The related Test Cases have been removed from the Test Suite and they are tagged with '{REMOVED_TEST_CASE_TAG}'. Consider permanently deleting these Test Cases.", TraceHighlight.Important);
        foreach (var testCase in removedTestCases)
        {
            try
            {
                // Existing tags are kept, and the removed tag is added at the end.
                testCase.SetTags(testCase.Tags.Concat(new[] { REMOVED_TEST_CASE_TAG }).ToArray());
                // The removed-item hash replaces the test case's source hash.
                testCase.SetSourceHash(_testCaseSyncHashCalculator.GetRemovedLocalItemHash(), true);
                testCase.Save("The linked scenario has been removed from synchronization. Consider deleting this Test Case.");
                context.Tracer.TraceTaskDoneMessage(this, $"  #{testCase.Id}: {testCase.Title}", TraceHighlight.Important);
            }
            catch (BelroDorException ex)
            {
                // A failure on one test case is traced as a warning, and the loop moves on to the
                // next.
                context.Tracer.TraceTaskDoneMessage(this, $"Warning: Test Case #{testCase.Id}: {testCase.Title} could not be tagged.", TraceHighlight.Warning, ex);
            }
        }
    }
}
