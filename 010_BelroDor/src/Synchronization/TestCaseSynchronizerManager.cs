/*
 * Opens or creates test case synchronizers. TestCaseManager loads an existing test case or
 * initializes a new one. The factory then wraps it in a TestCaseSynchronizer, with isNew set to
 * match and with the integration services taken from the remote connection. Overloads without a
 * relation type default to the configured Tests relation type.
 */
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Synchronization
{
    public interface ITestCaseSynchronizerManager
    {
        TestCaseSynchronizer Open(TestCaseIdentifier testCaseId);
        TestCaseSynchronizer Open(TestCaseIdentifier testCaseId, RelationType defaultRelationType);
        TestCaseSynchronizer Create(RelationType defaultRelationType);
    }

    public class TestCaseSynchronizerManager : ITestCaseSynchronizerManager
    {
        private readonly TestCaseManager _testCaseManager;
        private readonly RelationTypes _relationTypes;
        private readonly ITestCaseSynchronizerFactory _testCaseSynchronizerFactory;
        private readonly IIntegrationServices _integrationServices;

        /// <summary>
        /// Holds the connection passed in. The integration services are read from it once, in the
        /// constructor.
        /// </summary>
        public IRemoteConnection RemoteConnection { get; }

        public TestCaseSynchronizerManager(IRemoteConnection remoteConnection, ITestCaseSynchronizerFactory testCaseSynchronizerFactory, TestCaseManager testCaseManager, RelationTypes relationTypes)
        {
            _testCaseSynchronizerFactory = testCaseSynchronizerFactory;
            _testCaseManager = testCaseManager;
            _relationTypes = relationTypes;
            RemoteConnection = remoteConnection;
            _integrationServices = remoteConnection.IntegrationServices;
        }

        /// <summary>
        /// Uses the Tests relation type when the caller gives none.
        /// </summary>
        public TestCaseSynchronizer Open(TestCaseIdentifier testCaseId)
        {
            return Open(testCaseId, _relationTypes.TestsRelationType);
        }

        /// <summary>
        /// This overload is not part of ITestCaseSynchronizerManager, so only callers holding the
        /// concrete class can use it.
        /// </summary>
        public TestCaseSynchronizer Create()
        {
            return Create(_relationTypes.TestsRelationType);
        }

        public TestCaseSynchronizer Open(TestCaseIdentifier testCaseId, RelationType defaultRelationType)
        {
            var testCase = _testCaseManager.GetTestCase(testCaseId);
            // isNew is false because the test case was loaded from the server; retrieval failures
            // surface as BelroDorException from TestCaseManager.
            return _testCaseSynchronizerFactory.CreateTestCaseSynchronizer(testCase, isNew: false, defaultRelationType, _integrationServices);
        }

        public TestCaseSynchronizer Create(RelationType defaultRelationType)
        {
            var testCase = _testCaseManager.CreateTestCase();
            // isNew is true because the test case was only initialized by the integration
            // services, not loaded from the server.
            return _testCaseSynchronizerFactory.CreateTestCaseSynchronizer(testCase, isNew: true, defaultRelationType, _integrationServices);
        }
    }
}
