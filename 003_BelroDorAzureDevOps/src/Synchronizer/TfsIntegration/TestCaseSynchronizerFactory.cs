/*
 * Builds TestCaseSynchronizer instances through the BoDi object container. The caller supplies the
 * test case, its new flag and the work item client, and the container resolves the other
 * constructor arguments.
 */
using BoDi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TestCaseSynchronizerFactory
    {
        private readonly IObjectContainer _objectContainer;
        private readonly SyncSettings _settings;

        public TestCaseSynchronizerFactory(IObjectContainer objectContainer, SyncSettings settings)
        {
            _objectContainer = objectContainer;
            _settings = settings;
        }

        public TestCaseSynchronizer CreateTestCaseSynchronizer(TypedWrappers.TestCase testCase, bool isNew, Services.IWorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            // The tag synchronization setting comes from the shared SyncSettings, so every
            // synchronizer built by one factory gets the same value.
            return _objectContainer.CreateWithResolvedArgs<TestCaseSynchronizer>(testCase, isNew, _settings.TagSynchronization, workItemTrackingHttpClient);
        }
    }
}
