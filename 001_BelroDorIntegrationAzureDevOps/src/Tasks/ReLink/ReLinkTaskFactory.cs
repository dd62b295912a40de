using BoDi;
using BelroDor.Execution;
using BelroDor.IntegrationInfrastructure;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalArtifactProcessing;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    public class ReLinkTaskFactory : LocalTestCaseTaskFactoryBase
    {
        public ReLinkTaskFactory(IObjectContainer container, TagServices tagServices)
            : base(tagServices, container, "Re-linking")
        {
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext artifactSyncContext)
        {
            // Scenarios excluded by scope or filter are returned as skipped tasks before any link
            // is examined.
            if (HandleScopeAndFilter(artifactSyncContext, out var skippedTask))
            {
                // scenario should not be synchronized (does not match the filter or is excluded)
                return skippedTask;
            }
            // Only scenarios already linked to a test case are re-linked, whatever their state; a
            // prefix that names another item type falls through to the skip.
            if (ShouldSyncExistingItems(artifactSyncContext, out var prefixItem, out var prefix) && prefixItem is TestCaseIdentifier testCaseId)
            {
                //IMPORTANT: here we do not care if the item is valid AT ALL. Even it is "issue" we need to re-link it if it has clone
                //assuming that a new ADO item was created for the working items and we would like to re-link it.

                return CreateReLinkLocalTestCaseTask(artifactSyncContext, testCaseId, prefix);
            }

            // A scenario that has no test case link has nothing to re-link.
            return SkippedLocalArtifactTask(artifactSyncContext, "new scenario");
        }

        private IBelroDorTask CreateReLinkLocalTestCaseTask(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            // The remaining constructor arguments are resolved from the container.
            return Container.CreateWithResolvedArgs<ReLinkLocalTestCaseTask>(artifactSyncContext, testCaseId, tagPrefix);
        }
    }
}
