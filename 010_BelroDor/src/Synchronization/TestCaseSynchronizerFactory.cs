/*
 * Builds TestCaseSynchronizer instances through the object container. Each one receives the test
 * case, whether it is new, the default relation type, the tag synchronization settings and the
 * integration services.
 */
using BoDi;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Utils;

namespace BelroDor.Synchronization
{
    public interface ITestCaseSynchronizerFactory
    {
        TestCaseSynchronizer CreateTestCaseSynchronizer(TestCase testCase, bool isNew, RelationType defaultRelationType, IIntegrationServices integrationServices);
    }

    public class TestCaseSynchronizerFactory : ITestCaseSynchronizerFactory
    {
        private readonly IObjectContainer _objectContainer;
        private readonly SyncSettings _settings;

        public TestCaseSynchronizerFactory(IObjectContainer objectContainer, SyncSettings settings)
        {
            _objectContainer = objectContainer;
            _settings = settings;
        }

        public TestCaseSynchronizer CreateTestCaseSynchronizer(TestCase testCase, bool isNew, RelationType defaultRelationType, IIntegrationServices integrationServices)
        {
            // The tag synchronization settings come from the SyncSettings given at construction,
            // so every synchronizer built by this factory shares them.
            return _objectContainer.CreateWithResolvedArgs<TestCaseSynchronizer>(
                testCase, isNew, defaultRelationType, _settings.TagSynchronization, integrationServices);
        }
    }
}
