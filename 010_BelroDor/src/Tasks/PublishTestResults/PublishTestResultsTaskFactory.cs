/*
 * Chooses the publish task for each local test case. Cases handled by scope and filter rules get
 * the task that HandleScopeAndFilter returns. Cases linked to an existing test case id get a match
 * task. Everything else, including links to other identifier kinds, is skipped as a "new
 * scenario".
 */
using BoDi;
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tracing;
using BelroDor.Utils;
using JetBrains.Annotations;

namespace BelroDor.Tasks.PublishTestResults
{
    public class PublishTestResultsTaskFactory : LocalTestCaseTaskFactoryBase
    {
        protected readonly BelroDorSettings _settings;

        public PublishTestResultsTaskFactory(IObjectContainer container, TagServices tagServices, BelroDorSettings settings) 
            : base(tagServices, container, "Processing")
        {
            _settings = settings;
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext artifactSyncContext)
        {
            if (HandleScopeAndFilter(artifactSyncContext, out var filteredTask))
            {
                return filteredTask;
            }

            if (ShouldSyncExistingItems(artifactSyncContext, out var workIdentifier, out var tagPrefix))
            {
                // A work identifier of any other type falls through to the skip below.
                if (workIdentifier is TestCaseIdentifier testCaseId)
                {
                    return CreateMatchScenarioToTestResultTask(artifactSyncContext, testCaseId, tagPrefix);
                }
            }

            return SkippedLocalArtifactTask(artifactSyncContext, "new scenario");
        }

        /// <summary>
        /// Because the method is virtual, a subclass can substitute another task. The container
        /// resolves the constructor arguments that are not passed explicitly.
        /// </summary>
        protected virtual IBelroDorTask CreateMatchScenarioToTestResultTask(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier testCaseId, string tagPrefix) 
            => Container.CreateWithResolvedArgs<MatchLocalTestCaseToTestResultTask>(artifactSyncContext, testCaseId, tagPrefix);
    }
}
