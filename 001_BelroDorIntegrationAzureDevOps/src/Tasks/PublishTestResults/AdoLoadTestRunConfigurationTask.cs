/*
 * Chooses the test configuration for the published test run and stores it on the publish context.
 * An explicitly configured test configuration is opened by ID or found by name, ignoring case.
 * Without one, the configuration is taken from the first loaded test suite when exactly one
 * configuration is assigned to it. Two static checks say when this is needed: at preparation time
 * when test points or multi-suite loading are due, and afterwards whenever the context still has
 * no configuration.
 */
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Integration.AzureDevOps.TestRuns;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    [BelroDorTask(ProcessingPhaseOrder.PostProcess, OnDemandResolved = true)]
    public class AdoLoadTestRunConfigurationTask : BelroDorTaskBase
    {
        private readonly AdoTestSuiteManager _testSuiteManager;
        private readonly AdoPublishTestResultContext _publishTestResultContext;

        public AdoLoadTestRunConfigurationTask(
            AdoPublishTestResultContext publishTestResultContext,
            AdoTestSuiteManager testSuiteManager)
        {
            _publishTestResultContext = publishTestResultContext;
            _testSuiteManager = testSuiteManager;
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"Loading test run configuration...");

            try
            {
                var testRunConfiguration = GetTestRunConfiguration(context);
                _publishTestResultContext.Configuration = testRunConfiguration;
                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// The single-suite shortcut applies only when nothing is configured. If it gives null,
        /// because there are no suites or several configurations are assigned, the second null
        /// check throws ConfigurationParseFailed. A suite with no assigned configurations throws
        /// ResourceNotFound from the helper instead.
        /// </summary>
        private TestRunConfiguration GetTestRunConfiguration(CommandContext context)
        {
            var testConfiguration = context.Settings.Configuration.PublishTestResults.TestConfiguration;
            if (testConfiguration == null)
            {
                var testRunConfigurationFromSingleTestSuite = GetAssignedSingleConfiguration();
                if (testRunConfigurationFromSingleTestSuite != null)
                {
                    // TestSuites[0] can be read here because a non-null result implies that at
                    // least one suite is loaded.
                    context.Tracer.TraceTaskDoneMessage(this, $"Using Test Configuration #{testRunConfigurationFromSingleTestSuite.Id} '{testRunConfigurationFromSingleTestSuite.Name}' because it was the only one assigned to the first Test Suite (#{_publishTestResultContext.TestSuites[0].Id}).");
                    return testRunConfigurationFromSingleTestSuite;
                }
            }

            if (testConfiguration == null)
            {
                throw new BelroDorException(ErrorCode.ConfigurationParseFailed, $"The Test Suite(s) has multiple Test Configuration assigned. Therefore the Test Configuration must be specified explicitly using the '--testConfiguration' (-c) option or using the 'publishTestResults/testConfiguration' setting in the configuration file.");
            }

            // An ID takes precedence over a name when both are set. Only this explicit path
            // records the feature-usage telemetry below.
            var testRunConfiguration = testConfiguration.Id != null
                ? _testSuiteManager.OpenTestConfiguration(testConfiguration.Id.Value)
                : _testSuiteManager.FindTestConfiguration(testConfiguration.Name, ignoreCase: true);

            TelemetryServiceEvents.TrackFeatureUsage(TelemetryService.Instance, "pubtr_cust_conf");
            context.Tracer.TraceTaskDoneMessage(this, $"Configuration #{testRunConfiguration.Id} '{testRunConfiguration.Name}' loaded.");
            return testRunConfiguration;
        }

        /// <summary>
        /// Looks only at the first test suite. It returns null for no suites or for more than one
        /// assigned configuration, returns the sole configuration when exactly one is assigned, and
        /// throws when none are assigned. For example, a suite with configurations A and B gives
        /// null, which forces an explicit choice.
        /// </summary>
        private TestRunConfiguration GetAssignedSingleConfiguration()
        {
            if (_publishTestResultContext.TestSuites.Count == 0)
            {
                return null;
            }

            var firstTestSuite = _publishTestResultContext.TestSuites[0];
            var assignedConfigurations = _testSuiteManager.GetAssignedConfigurations(firstTestSuite);
            if (assignedConfigurations.Length == 0)
            {
                throw new BelroDorException(ErrorCode.ResourceNotFound, $"Could not retrieve assigned Test Configuration for the Test Suite. Please specify the Test Configuration explicitly using the '--testConfiguration' (-c) option or using the 'publishTestResults/testConfiguration' setting in the configuration file.");
            }

            if (assignedConfigurations.Length > 1)
            {
                return null;
            }

            return assignedConfigurations[0];
        }

        /// <summary>
        /// AdoLoadTestSuitePointsTask throws when no configuration is loaded, so the configuration
        /// has to be loaded up front whenever test points or multi-suite loading are due.
        /// </summary>
        public static bool ShouldLoadConfigurationAtPreparationTime(CommandContext context)
        {
            return AdoLoadTestSuitePointsTask.ShouldLoadTestSuitePoints(context)
                || AdoLoadTestSuitesForMultiSuitePublishTask.ShouldLoadTestSuitesForMultiSuitePublish(context);
        }

        /// <summary>
        /// Because of the null-conditional, this is also true when there is no Azure DevOps publish
        /// context.
        /// </summary>
        public static bool ShouldLoadConfigurationAtPostPreparationTime(CommandContext context)
        {
            var publishTestResultContext = context.PublishTestResultContext.AsAdoContext();
            return publishTestResultContext?.Configuration == null;
        }
    }
}
