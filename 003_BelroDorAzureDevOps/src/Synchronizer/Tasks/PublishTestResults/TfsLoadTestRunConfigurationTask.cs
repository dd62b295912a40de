/*
 * Loads the test configuration that the publish steps use. MatchScenarioToTestResultTask reads
 * test points from requirement-based suites for this configuration. It opens the configuration by
 * id when one is set, otherwise finds it by name, and stores it in the shared context.
 */
using BelroDor.AzureDevOps.Synchronizer.Planning;
using BelroDor.AzureDevOps.Synchronizer.PublishTestResults;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.PublishTestResults
{
    [BelroDorTask(level: 2, OnDemandResolved = true)]
    public class TfsLoadTestRunConfigurationTask : BelroDorTaskBase
    {
        private readonly SyncSettings _settings;
        private readonly TestCaseManager _testCaseManager;
        private readonly PublishTestResultContext _publishTestResultContext;

        public TfsLoadTestRunConfigurationTask(SyncSettings settings, TestCaseManager testCaseManager, PublishTestResultContext publishTestResultContext)
        {
            _settings = settings;
            _testCaseManager = testCaseManager;
            _publishTestResultContext = publishTestResultContext;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            var testConfiguration = context.Settings.Configuration.PublishTestResults.TestConfiguration;
            context.Tracer.TraceTaskStartMessage(this, "Loading test run configuration...", TraceHighlight.Normal);
            try
            {
                // An Id takes precedence over Name when both are configured; the name is used only
                // when no id is given.
                var configuration = testConfiguration.Id.HasValue
                    ? _testCaseManager.OpenTestConfiguration(testConfiguration.Id.Value)
                    : _testCaseManager.FindTestConfiguration(testConfiguration.Name, true);

                context.Tracer.TraceTaskDoneMessage(this, $"Configuration #{configuration.Id} '{configuration.Name}' loaded.", TraceHighlight.Success);
                _publishTestResultContext.Configuration = configuration;
            }
            catch (BelroDorException ex)
            {
                // A BelroDorException from either lookup ends publishing with FailedAndQuit; other
                // exceptions are not caught here.
                context.Tracer.TraceTaskDoneMessage(this, "Failed.", TraceHighlight.Error, ex);
                return TaskResult.FailedAndQuit;
            }
            return TaskResult.Completed;
        }
    }
}
