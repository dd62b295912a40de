/*
 * Extends the publish-test-results task factory so that, for Azure DevOps, a scenario is matched
 * to a test result by AdoMatchLocalTestCaseToTestResultTask.
 */
using BoDi;
using BelroDor.Synchronization;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    public class AdoPublishTestResultsTaskFactory : PublishTestResultsTaskFactory
    {
        public AdoPublishTestResultsTaskFactory(IObjectContainer container, TagServices tagServices, BelroDorSettings settings) : base(container, tagServices, settings)
        {
        }

        protected override IBelroDorTask CreateMatchScenarioToTestResultTask(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            // The sync context, test case ID and tag prefix are passed through the inherited
            // Container as arguments for creating the task.
            return Container.CreateWithResolvedArgs<AdoMatchLocalTestCaseToTestResultTask>(artifactSyncContext, testCaseId, tagPrefix);
        }
    }
}
