using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Pulls changes from a linked test case back into the scenario in the feature file.
    /// </summary>
    [BelroDorTask(BelroDorTaskKnownConcurrencyModes.Isolated)]
    public class ChangeScenarioDefinitionTask : ScenarioDefinitionTaskBase
    {
        private readonly int _testCaseId;
        private readonly string _tagPrefix;
        private readonly PullSynchronizer _synchronizer;

        public ChangeScenarioDefinitionTask(ScenarioDefinitionContext scenarioDefinitionContext, int testCaseId, string tagPrefix,
            IScenarioDefinitionTaskFactory scenarioDefinitionTaskFactory, PullSynchronizer synchronizer)
            : base(scenarioDefinitionContext, scenarioDefinitionTaskFactory)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"#{_testCaseId} => {ScenarioDefinition.Name}", TraceHighlight.Normal);
            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                // Feature file edits are written out by the Flush right after, before the suite is
                // touched.
                bool testCaseChanged = _synchronizer.ChangeScenarioDefinition(_scenarioDefinitionContext, _testCaseId, context.FeatureFileUpdater);
                context.FeatureFileUpdater.Flush();

                // Registered even when nothing changed, so the suite keeps this test case.
                RegisterTestCaseToTestSuite(context);

                if (testCaseChanged)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Changes pulled.", TraceHighlight.Success);
                }
                else
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"No changes to pull.", TraceHighlight.Skipped);
                }
            }
            catch (BelroDorException)
            {
                // On failure the test case is protected from removal as remaining, so a failed
                // pull does not drop it from the suite, then the error goes on to Perform.
                context.TestSuiteSynchronizer?.DoNotRemoveTestCase(_testCaseId);
                throw;
            }
        }
        
        public override string ToString()
        {
            return $"{GetType().Name}('{ScenarioDefinition.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
