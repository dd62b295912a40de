/*
 * Creates Azure DevOps test case synchronizers through the dependency container, passing the
 * per-call values plus the tag synchronization from the settings given at construction.
 */
#nullable enable
using BoDi;
using BelroDor.Integration;
using BelroDor.Integration.AzureDevOps;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoTestCaseSynchronizerFactory : ITestCaseSynchronizerFactory
    {
        private readonly IObjectContainer _objectContainer;
        private readonly SyncSettings _settings;

        public AdoTestCaseSynchronizerFactory(IObjectContainer objectContainer, SyncSettings settings)
        {
            _objectContainer = objectContainer;
            _settings = settings;
        }

        public TestCaseSynchronizer CreateTestCaseSynchronizer(TestCase testCase, bool isNew, RelationType defaultRelationType, IIntegrationServices integrationServices)
        {
            // The five supplied values line up in order with the first five constructor
            // parameters, and the remaining parameters are left to the container.
            return _objectContainer.CreateWithResolvedArgs<AdoTestCaseSynchronizer>(testCase, isNew, defaultRelationType, _settings.TagSynchronization, integrationServices);
        }
    }
}
