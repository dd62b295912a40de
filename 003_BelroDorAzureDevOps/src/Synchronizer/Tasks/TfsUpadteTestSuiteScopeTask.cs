/*
 * Saves the static test suite loaded by TfsLoadTestSuiteScopeTask once scenario synchronization
 * has run. It reports whether the suite was created, updated or already up to date, based on flags
 * read before the save. Test cases that Save reports as removed are tagged, given the removed-item
 * source hash and saved one by one. Errors accepted by EventTracker.IsNormalError give
 * FailedAndContinue; any other exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.GenerateTests, OnDemandResolved = true)]
    public class TfsUpadteTestSuiteScopeTask : BelroDorTaskBase
    {
        /// <summary>
        /// Tag appended to test cases whose scenarios are no longer synchronized.
        /// </summary>
        private const string REMOVED_TEST_CASE_TAG = "belrodor:removed";

        readonly StaticTestSuiteSynchronizer _testSuiteSynchronizer;

        public TfsUpadteTestSuiteScopeTask(StaticTestSuiteSynchronizer testSuiteSynchronizer)
        {
            _testSuiteSynchronizer = testSuiteSynchronizer;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            if (!TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites(context))
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, "Updating Azure DevOps test suite...");

                // Read before Save, because the messages describe the state the save started from.
                var wasNew = _testSuiteSynchronizer.IsNew;
                var wasDirty = _testSuiteSynchronizer.IsDirty;

                var removedTestCases = new List<ITestCaseSynchronizer>();
                // Save calls this callback once for each test case it drops from the suite, and
                // the callback collects them for tagging below.
                _testSuiteSynchronizer.Save(tc => removedTestCases.Add(tc));

                // A new suite is reported as created even though it is also dirty.
                if (wasNew)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{_testSuiteSynchronizer.Id} created.", TraceHighlight.Success);
                }
                else if (wasDirty)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{_testSuiteSynchronizer.Id} updated.", TraceHighlight.Success);
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{_testSuiteSynchronizer.Id} up-to-date.", TraceHighlight.Skipped);
                }

                // Runs only after the suite itself saved without an error.
                HandleRemovedTestCases(removedTestCases, context);
                return TaskResult.Completed;
            }
            catch (Exception e) when (EventTracker.IsNormalError(e))
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed", TraceHighlight.Error, e);
                return TaskResult.FailedAndContinue;
            }
        }

        private void HandleRemovedTestCases(List<ITestCaseSynchronizer> removedTestCases, SynchronizationContext context)
        {
            // No message is printed when nothing was removed.
            if (!removedTestCases.Any())
                return;

            context.Tracer.TraceTaskDoneMessage(this, $"The following {removedTestCases.Count} scenarios have been removed from synchronization. " +
                                                      $"The related Test Cases have been removed from the Test Suite and they are tagged with '{REMOVED_TEST_CASE_TAG}'. Consider permanently deleting these Test Cases.", TraceHighlight.Info);

            foreach (var removedTestCase in removedTestCases)
            {
                try
                {
                    // The removed tag is appended to the test case's existing tags.
                    removedTestCase.SetTags(removedTestCase.Tags.Concat(new[] {REMOVED_TEST_CASE_TAG}).ToArray());
                    // Marks the test case's source hash as belonging to a removed local item.
                    removedTestCase.SetSourceHash(ScenarioSyncHash.RemovedLocalItemHash);
                    removedTestCase.Save("The linked scenario has been removed from synchronization. Consider deleting this Test Case.");
                    context.Tracer.TraceTaskDoneMessage(this, $"  #{removedTestCase.Id}: {removedTestCase.Title}", TraceHighlight.Info);
                }
                catch (BelroDorException e)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Warning: Test Case #{removedTestCase.Id}: {removedTestCase.Title} could not be tagged.", TraceHighlight.Warning, e);
                }
            }
        }
    }
}
