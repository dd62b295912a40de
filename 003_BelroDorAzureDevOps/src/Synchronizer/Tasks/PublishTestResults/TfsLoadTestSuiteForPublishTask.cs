/*
 * Loads the single test suite configured for publishing test results and records it, together with
 * its test plan id, in the shared publish context for later tasks such as the test point loader. A
 * missing configuration, a null reader or a BelroDorException all end with FailedAndQuit, while
 * other exceptions are not caught here. The static predicate enables this task only when
 * multi-suite publishing is off, which is the opposite of the multi-suite loader's predicate.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class TfsLoadTestSuiteForPublishTask : BelroDorTaskBase
    {
        /// <summary>
        /// Protected so that the multi-suite subclass can reuse the same settings, publish context
        /// and test case manager.
        /// </summary>
        protected readonly SyncSettings _settings;
        protected readonly PublishTestResultContext _publishTestResultContext;
        protected readonly TestCaseManager _testCaseManager;

        public TfsLoadTestSuiteForPublishTask(PublishTestResultContext publishTestResultContext, SyncSettings settings, TestCaseManager testCaseManager)
        {
            _publishTestResultContext = publishTestResultContext;
            _settings = settings;
            _testCaseManager = testCaseManager;
        }

        protected ITestSuiteReader OpenTestSuiteReader(SynchronizationContext context, TestSuiteConfiguration testSuiteConfiguration)
        {
            return _testCaseManager.GetTestSuiteReader(testSuiteConfiguration, false);
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading test suite for publishing test results...");

            TestSuiteConfiguration testSuiteConfiguration = _settings.Configuration.PublishTestResults.TestSuite;
            if (testSuiteConfiguration == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, "No test suite has been configured. Use '--testSuite' option or add 'remote/testSuite' or 'publishTestResults/testSuite' section to the config file.", TraceHighlight.Error);
                return TaskResult.FailedAndQuit;
            }

            try
            {
                var testSuiteReader = OpenTestSuiteReader(context, testSuiteConfiguration);
                if (testSuiteReader == null)
                {
                    return TaskResult.FailedAndQuit;
                }

                // The plan id set here is later compared with the multi-suite configuration by the
                // subclass, which refuses a different plan.
                _publishTestResultContext.TestPlanId = testSuiteReader.TestPlanId;
                _publishTestResultContext.TestSuites.Add(testSuiteReader);

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
        }

        /// <summary>
        /// Has the Func&lt;SynchronizationContext, bool&gt; shape that
        /// TaskQueue.EnqueueConditionedTask accepts.
        /// </summary>
        public static bool ShouldLoadTestSuiteForPublish(SynchronizationContext context)
        {
            return !context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled;
        }
    }
}
