/*
 * Adds the test cases in the current remote scope, optionally filtered by a condition, to one
 * configured static test suite at synchronization start. It also takes out of the suite the test
 * cases that the scope manager reports as removed. AdoTestCaseCollectionTaskFactory and the static
 * CreateTestCaseCollectionTasks yield one such task per configured suite plus a trailing
 * announcement task, but only when the customization is enabled. Perform saves the suite only when
 * something changed. A BelroDorException becomes TaskResult.Error, and other exceptions propagate.
 */
using BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Expressions;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks;
using BelroDor.Tasks.TestCaseCollections;
using BelroDor.Tracing;
using BelroDor.Utils;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseCollections
{
    [BelroDorTask(BindingEvent.SynchronizationStart, OnDemandResolved = true)]
    public class AdoAddTestCasesToSuitesTask : BelroDorTaskBase
    {
        /// <summary>
        /// Settings of the single suite this task instance handles.
        /// </summary>
        private readonly AddTestCasesToSuiteConfiguration _testSuiteConfiguration;
        private readonly AdoTestSuiteManager _testSuiteManager;

        /// <summary>
        /// Built through CreateWithResolvedArgs, which receives the suite configuration explicitly.
        /// </summary>
        public AdoAddTestCasesToSuitesTask(AddTestCasesToSuiteConfiguration testSuiteConfiguration, AdoTestSuiteManager testSuiteManager)
        {
            _testSuiteConfiguration = testSuiteConfiguration;
            _testSuiteManager = testSuiteManager;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            // Perform checks the enabled flag again, so a task created while the customization is
            // disabled still skips.
            if (!ShouldUpdateTestCaseCollections(context))
                return TaskResult.Skipped;

            // A blank or whitespace condition adds nothing to the start message; a condition X
            // adds " based on condition 'X'".
            var qualifier = string.IsNullOrWhiteSpace(_testSuiteConfiguration.Condition) ? "" : $" based on condition '{_testSuiteConfiguration.Condition}'";
            context.Tracer.TraceTaskStartMessage(this, $"Adding Test Cases to Suite '{_testSuiteConfiguration}'{qualifier}...");

            try
            {
                // A null result means no filtering is applied later.
                var condition = LocalTestCaseExpressionParser.ParseExpressionOrNull(_testSuiteConfiguration.Condition, context);

                // createNewTestSuites allows a suite that does not exist yet. IsNew then applies
                // and the description leaves out the suite id.
                var testSuiteSynchronizer = _testSuiteManager.GetStaticTestSuite(_testSuiteConfiguration, createNewTestSuites: true);
                var testSuiteDescription = testSuiteSynchronizer.IsNew
                    ? $"Test Suite '{testSuiteSynchronizer.Title}' (Test Plan #{testSuiteSynchronizer.TestPlanId})"
                    : $"Test Suite '{testSuiteSynchronizer.Title}' (#{testSuiteSynchronizer.Id}, Test Plan #{testSuiteSynchronizer.TestPlanId})";
                // This runs before any change is made, so the remote scope suite is never edited
                // here.
                CheckIfNotTheSameAsSuiteScope(testSuiteSynchronizer, context, testSuiteDescription);
                context.Tracer.LogVerbose(
                    testSuiteSynchronizer.IsNew ? testSuiteDescription + " is going to be created."
                        : $"{testSuiteDescription} loaded with {testSuiteSynchronizer.GetTestCaseCount()} test cases.");

                // Each entry pairs a test case id (Item1) with an object checked against the
                // condition (Item2). The sequence is lazy, so the filter runs while AddTestCaseIds
                // enumerates it.
                var testCasesToAdd = context.RemoteScopeManager.GetTestCasesInScopeBasedOnRemoteScope().AsEnumerable();

                if (condition != null)
                    testCasesToAdd = testCasesToAdd.Where(tc => tc.Item2.DoesSatisfyCondition(condition));

                int addedTestCases = testSuiteSynchronizer.AddTestCaseIds(testCasesToAdd.Select(e => e.Item1));

                int removedTestCases = 0;
                // Only removals that RemoveTestCase confirms with true are counted.
                foreach (var removedSynchronizer in context.RemoteScopeManager.GetRemovedTestCases())
                {
                    if (testSuiteSynchronizer.RemoveTestCase(removedSynchronizer))
                        removedTestCases++;
                }

                // With nothing added or removed, Save is skipped, so nothing is written, not even
                // a newly planned suite.
                if (addedTestCases == 0 && removedTestCases == 0)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"The {testSuiteDescription} contains the synchronized scenarios already.", TraceHighlight.Skipped);
                    return TaskResult.Skipped;
                }

                // A single Save is done after all additions and removals.
                testSuiteSynchronizer.Save();
                var removedMessage = removedTestCases == 0 ? "" : $", {removedTestCases} Test Case(s) removed";
                context.Tracer.TraceTaskDoneMessage(this, $"{testSuiteDescription}: {addedTestCases} Test Case(s) added{removedMessage}.", TraceHighlight.Success);
                return TaskResult.Success;
            }
            catch (BelroDorException sex)
            {
                // This includes the configuration error thrown by CheckIfNotTheSameAsSuiteScope.
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", sex);
                return TaskResult.Error;
            }
        }

        private void CheckIfNotTheSameAsSuiteScope(StaticTestSuiteSynchronizer testSuiteSynchronizer, SynchronizationContext context, string suiteDescription)
        {
            // The check only applies when the remote scope is a static test suite scope, and it
            // fails only when that suite's id equals the target suite's id.
            if (!(context.RemoteScopeManager.RemoteScope is AdoStaticTestSuiteRemoteScope testSuiteRemoteScope))
                return;

            if (!testSuiteRemoteScope.TestSuiteId.Equals(testSuiteSynchronizer.Id))
                return;

            throw new BelroDorException(ErrorCode.RemoteConfiguration, $"Unable to process {suiteDescription}. The Test Suite that has been configured as remote scope suite (remote/testSuite configuration setting) cannot be used in the 'Add Test Cases to Suites' customization.");
        }

        /// <summary>
        /// Static so that the factory and the task share one enabled check.
        /// </summary>
        public static bool ShouldUpdateTestCaseCollections(SynchronizationContext context)
        {
            return context.Settings.Configuration.Customizations.AddTestCasesToSuites.Enabled;
        }

        /// <summary>
        /// The iterator is lazy. The announcement task comes last, after all suite tasks, and no
        /// task at all is produced when the customization is disabled.
        /// </summary>
        public static IEnumerable<IBelroDorTask> CreateTestCaseCollectionTasks(SynchronizationContext context)
        {
            if (!ShouldUpdateTestCaseCollections(context))
                yield break;

            foreach (var testSuiteConfiguration in context.Settings.Configuration.Customizations.AddTestCasesToSuites.TestSuites)
            {
                yield return context.ObjectContainer.CreateWithResolvedArgs<AdoAddTestCasesToSuitesTask>(testSuiteConfiguration);
            }

            yield return new AdoAddTestCasesToSuitesAnnouncementTask();
        }

        [BelroDorTask(BindingEvent.SynchronizationStart)]
        private class AdoAddTestCasesToSuitesAnnouncementTask : BelroDorTaskBase
        {
            /// <summary>
            /// Only traces a hint and always reports success.
            /// </summary>
            public override TaskResult Perform(SynchronizationContext context)
            {
                context.Tracer.TraceHint("The 'Add Test Cases to Suites' customization is a preview feature for the planned support for synchronizing hierarchical test suites. Please help planning this feature by filling out our survey at https://survey.example/add-test-cases-to-suites.");
                return TaskResult.Success;
            }
        }
    }

    /// <summary>
    /// Delegates both members to the static members of AdoAddTestCasesToSuitesTask. Its own enabled
    /// check repeats the one inside the delegated iterator.
    /// </summary>
    public class AdoTestCaseCollectionTaskFactory : ITestCaseCollectionTaskFactory
    {
        public bool ShouldUpdateTestCaseCollections(SynchronizationContext context)
        {
            return AdoAddTestCasesToSuitesTask.ShouldUpdateTestCaseCollections(context);
        }

        public IEnumerable<IBelroDorTask> CreateTestCaseCollectionTasks(SynchronizationContext context)
        {
            if (!ShouldUpdateTestCaseCollections(context))
                yield break;

            foreach (var task in AdoAddTestCasesToSuitesTask.CreateTestCaseCollectionTasks(context))
            {
                yield return task;
            }
        }
    }
}
