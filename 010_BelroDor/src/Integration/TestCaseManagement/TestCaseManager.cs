/*
 * Gives access to test cases through the integration services of a remote connection. It loads an
 * existing test case by identifier or creates a new one. Loading failures are rethrown with a
 * test-case-specific error code. Creation passes straight through to the integration services.
 */
using BelroDor.Utils;

namespace BelroDor.Integration.TestCaseManagement
{
    public class TestCaseManager
    {
        private readonly IIntegrationServices _integrationServices;
        private readonly RelationTypes _relationTypes;

        public TestCaseManager(IRemoteConnection remoteConnection, RelationTypes relationTypes)
        {
            _relationTypes = relationTypes;
            _integrationServices = remoteConnection.IntegrationServices;
        }

        public TestCase GetTestCase(Synchronization.TestCaseIdentifier id)
        {
            try
            {
                return _integrationServices.GetTestCase(id);
            }
            catch (BelroDorIntegrationException ex)
            {
                // Only BelroDorIntegrationException is wrapped; other exception types propagate
                // unchanged. The original message is appended, and the original exception is kept
                // as the inner exception.
                throw new BelroDorException(ErrorCode.TestCaseRetrievalFailed, $"Test case with id #{id} could not be retrieved. {ex.Message}", ex);
            }
        }

        public TestCase CreateTestCase()
        {
            // Nothing is caught here, so any failure from InitializeNewTestCase reaches the caller
            // as is.
            return _integrationServices.InitializeNewTestCase();
        }
    }
}
