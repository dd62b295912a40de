/*
 * Pulls changes from an already linked test case into its scenario. The pull synchronizer edits
 * the scenario through the shared feature file updater, the updater is flushed, and the test case
 * is then registered in the test suite. Initialize only traces the test case id and scenario name
 * and returns true, so Synchronize always runs. If a BelroDorException occurs, the test case is
 * kept in the static test suite and the exception is rethrown.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioProcessing
{
    [BelroDorTask(TaskBlock.SynchronizeScenarios)]
    public class ChangeScenarioTask : ScenarioTaskBase
    {
        /// <summary>
        /// Id of the test case this scenario is linked to, supplied by the factory that created the
        /// task.
        /// </summary>
        readonly int _testCaseId;
        private readonly string _tagPrefix;
        readonly PullSynchronizer _synchronizer;

        public ChangeScenarioTask(ScenarioSyncContext scenarioSyncContext, int testCaseId, string tagPrefix, IScenarioTaskFactory scenarioTaskFactory, PullSynchronizer synchronizer) : base(scenarioSyncContext, scenarioTaskFactory)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"#{_testCaseId} => {Scenario.Name}");
            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                // Returns whether anything was pulled, which only selects between the Success and
                // Skipped trace messages below.
                var testCasePulled = _synchronizer.ChangeScenario(ScenarioSyncContext, _testCaseId, context.FeatureFileUpdater);

                // Flushed before suite registration, so the scenario edits are applied even when
                // nothing new was pulled.
                context.FeatureFileUpdater.Flush();

                RegisterTestCaseToTestSuite(context);

                if (testCasePulled)
                    context.Tracer.TraceTaskDoneMessage(this, "Changes pulled.", TraceHighlight.Success);
                else
                    context.Tracer.TraceTaskDoneMessage(this, "No changes to pull.", TraceHighlight.Skipped);
            }
            catch (BelroDorException)
            {
                // StaticTestSuiteSynchronizer is only set when a remote test suite is configured,
                // hence the null-conditional. Keeping the id stops the failed scenario's test case
                // from being dropped from the suite when it is saved.
                context.StaticTestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
                throw;
            }
        }

        public override string ToString()
        {
            // For example, "ChangeScenarioTask('Login', 42, 'tc')".
            return $"{GetType().Name}('{Scenario.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
