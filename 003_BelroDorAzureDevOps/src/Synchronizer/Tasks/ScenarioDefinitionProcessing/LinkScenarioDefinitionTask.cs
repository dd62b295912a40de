using BoDi;
using BelroDor.AzureDevOps.Synchronizer.Gherkin;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Tasks.ScenarioDefinitionProcessing
{
    /// <summary>
    /// Creates a new test case for an unlinked scenario and writes its id back as a tag.
    /// </summary>
    public class LinkScenarioDefinitionTask : ScenarioDefinitionTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly string _tagPrefix;

        public LinkScenarioDefinitionTask(string tagPrefix, ScenarioDefinitionContext scenarioDefinitionContext, PushSynchronizer synchronizer, IScenarioDefinitionTaskFactory scenarioDefinitionTaskFactory)
            : base(scenarioDefinitionContext, scenarioDefinitionTaskFactory)
        {
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, ScenarioDefinition.Name + " => link to new test case", TraceHighlight.Normal);

            // Build-server mode never creates test cases or edits feature files; the scenario is
            // counted as skipped.
            if (context.Settings.BuildServerMode)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped becaue build-server mode was enabled.", TraceHighlight.Skipped);
                return false;
            }

            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            int newTestCaseId = _synchronizer.LinkScenarioDefinition(_scenarioDefinitionContext);
            // Replaces the empty "@prefix:" tag with "@prefix:id"; with prefix "tc" and id 42 the
            // tag becomes "@tc:42".
            context.FeatureFileUpdater.ReplaceTag(ScenarioDefinition, $"@{_tagPrefix}:{newTestCaseId}", $"@{_tagPrefix}:");
            context.FeatureFileUpdater.Flush();

            // Must follow the link so the synchronizer carries the new test case id.
            RegisterTestCaseToTestSuite(context);

            context.Tracer.TraceTaskDoneMessage(this, $"Linked to test case #{newTestCaseId}", TraceHighlight.Success);
        }

        public override string ToString()
        {
            return GetType().Name+ "('" + ScenarioDefinition.Name + "', '" + _tagPrefix + "')";
        }
    }
}
