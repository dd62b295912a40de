/*
 * Loads the configured remote static test suite, or one that is to be created. It stores the
 * suite's synchronizer on the context as StaticTestSuiteSynchronizer, where scenario tasks and
 * TfsUpadteTestSuiteScopeTask use it. The task is skipped when no test suite path is configured,
 * and a failure quits the run.
 */
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks
{
    [BelroDorTask(TaskBlock.GenerateTests, OnDemandResolved = true)]
    public class TfsLoadTestSuiteScopeTask : BelroDorTaskBase
    {
        readonly SyncSettings _settings;
        readonly TestCaseManager _testCaseManager;

        public TfsLoadTestSuiteScopeTask(SyncSettings settings, TestCaseManager testCaseManager)
        {
            _settings = settings;
            _testCaseManager = testCaseManager;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            if (!ShouldSynchronizeTestSuites(context))
                return TaskResult.Skipped;

            context.Tracer.TraceTaskStartMessage(this, "Loading Azure DevOps test suite scope...");

            try
            {
                var testSuitePath = _settings.Configuration.Remote.TestSuite;
                var testSuiteSynchronizer = _testCaseManager.GetStaticTestSuite(testSuitePath, true);

                // A new suite has no id or test case count yet, so the message differs.
                if (testSuiteSynchronizer.IsNew)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test suite '{testSuiteSynchronizer.Title}' is going to be created.", TraceHighlight.Success);
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test suite #{testSuiteSynchronizer.Id} '{testSuiteSynchronizer.Title}' loaded with {testSuiteSynchronizer.TestCaseCount} test cases.", TraceHighlight.Success);
                }

                // Assigned only on success. When the task is skipped, the property stays unset,
                // which ChangeScenarioTask allows for with its null-conditional call.
                context.StaticTestSuiteSynchronizer = testSuiteSynchronizer;

                return TaskResult.Completed;
            }
            catch (BelroDorException e)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, e);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Shared with TfsUpadteTestSuiteScopeTask, so the load and the update are skipped under
        /// the same condition.
        /// </summary>
        public static bool ShouldSynchronizeTestSuites(SynchronizationContext context)
        {
            return context.Settings.Configuration.Remote.TestSuite != null;
        }
    }
}
