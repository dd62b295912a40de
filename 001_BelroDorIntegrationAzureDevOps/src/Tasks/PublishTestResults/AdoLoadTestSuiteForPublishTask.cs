/*
 * Loads the single test suite that results are published to, and registers it on the shared
 * publish context together with its test plan ID. The suite comes from the publish settings or,
 * failing that, from the remote scope. Opening the suite goes through a helper that rewraps load
 * errors with context. ShouldLoadTestSuiteForPublish limits the task to setups without multi-suite
 * publishing, without publish hierarchies, and with a hierarchy count other than one. The fields
 * and the helper are protected so that derived tasks can reuse them.
 */
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(ProcessingPhaseOrder.PostProcess, OnDemandResolved = true)]
    public class AdoLoadTestSuiteForPublishTask : BelroDorTaskBase
    {
        protected readonly BelroDorSettings _settings;
        protected readonly AdoPublishTestResultContext _publishTestResultContext;
        protected readonly IManagedWorkItemSynchronizerManager SynchronizerManager;
        protected readonly AdoTestSuiteManager _testSuiteManager;

        public AdoLoadTestSuiteForPublishTask(
            AdoPublishTestResultContext publishTestResultContext,
            BelroDorSettings settings,
            IManagedWorkItemSynchronizerManager synchronizerManager,
            AdoTestSuiteManager testSuiteManager)
        {
            _publishTestResultContext = publishTestResultContext;
            _settings = settings;
            SynchronizerManager = synchronizerManager;
            _testSuiteManager = testSuiteManager;
        }

        /// <summary>
        /// Wraps any BelroDorException from the suite manager in AdoTestSuiteLoadingFailed and
        /// keeps the original as the inner exception. The push hint is added only when the suite is
        /// the one from the remote scope.
        /// </summary>
        protected ITestSuiteReader OpenTestSuiteReader(CommandContext context, TestSuiteConfiguration testSuiteConfiguration)
        {
            try
            {
                return _testSuiteManager.GetTestSuiteReader(testSuiteConfiguration, logReportedLinkWarning: false);
            }
            catch (BelroDorException e)
            {
                var invokePushMessage = testSuiteConfiguration == _settings.Configuration.Remote.Scope.TestSuite
                    ? " Invoke 'push' command to ensure that the Test Suites are created."
                    : "";

                throw new BelroDorException(ErrorCode.AdoTestSuiteLoadingFailed, $"Failed to load Test Suite '{testSuiteConfiguration}' for publishing test results.{invokePushMessage}", e);
            }
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"Loading test suite for publishing test results...");

            // The publish-specific suite wins over the remote scope suite. With neither set, the
            // task fails with TestSuiteNotConfigured before any API call.
            var testSuiteConfiguration = _settings.Configuration.PublishTestResults.TestSuite
                ?? _settings.Configuration.Remote.Scope.TestSuite;
            if (testSuiteConfiguration == null)
            {
                context.Tracer.TraceTaskDoneWithError(this, ErrorCode.TestSuiteNotConfigured, $"No test suite has been configured. Use '--testSuite' option or add 'publishTestResults/testSuite' section to the config file.");
                return TaskResult.Failed;
            }

            try
            {
                var testSuiteReader = OpenTestSuiteReader(context, testSuiteConfiguration);
                // A null reader fails the task without a further trace message.
                if (testSuiteReader == null)
                {
                    return TaskResult.Failed;
                }
                // TestPlanId is overwritten with this suite's plan. The suite is appended to
                // TestSuites, which the configuration task reads through its first entry and the
                // test points task iterates.
                _publishTestResultContext.TestPlanId = testSuiteReader.TestPlanId;
                _publishTestResultContext.TestSuites.Add(testSuiteReader);
                context.Tracer.TraceTaskDoneMessage(this, $"Test Suite '{testSuiteReader.Title}' (#{testSuiteReader.Id}) loaded from Test Plan #{testSuiteReader.TestPlanId}.");

                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// For example, with multi-suite publishing off, no publish hierarchies and zero or two
        /// configured hierarchies, this gives true; exactly one configured hierarchy gives false.
        /// </summary>
        public static bool ShouldLoadTestSuiteForPublish(CommandContext context)
        {
            return !context.Settings.Configuration.Customizations.MultiSuitePublishTestResults.Enabled
                && !context.Settings.Configuration.PublishTestResults.Hierarchies.Any()
                && context.Settings.Configuration.Hierarchies.Count != 1;
        }
    }
}
