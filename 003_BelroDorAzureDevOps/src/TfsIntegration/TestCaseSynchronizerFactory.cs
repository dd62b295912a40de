/*
 * Builds TestCaseSynchronizer instances through the BoDi object container, passing the per-call
 * arguments explicitly and leaving the container to supply the remaining constructor dependencies.
 * Each synchronizer also gets the tag synchronization setting taken from the SyncSettings injected
 * here.
 */
using BoDi;
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TestCaseSynchronizerFactory
    {
        private readonly IObjectContainer _objectContainer;
        private readonly SyncSettings _settings;

        public TestCaseSynchronizerFactory(
            IObjectContainer objectContainer,
            SyncSettings settings)
        {
            _objectContainer = objectContainer;
            _settings = settings;
        }


        public TestCaseSynchronizer CreateTestCaseSynchronizer(
            TestCase testCase, bool isNew, IWorkItemTrackingHttpClient workItemTrackingHttpClient, 
            IIntegrationServices integrationServices)
        {
            // Only the TagSynchronization part of the settings is forwarded, and the isNew flag
            // comes from the caller rather than being read from the test case.
            return _objectContainer.CreateWithResolvedArgs<TestCaseSynchronizer>(testCase, isNew, _settings.TagSynchronization, workItemTrackingHttpClient, integrationServices);
        }
    }
}
