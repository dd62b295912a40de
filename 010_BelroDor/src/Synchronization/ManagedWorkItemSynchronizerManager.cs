/*
 * Opens existing remote work items or creates new ones and wraps each in a synchronizer from the
 * factory. Open fetches the item through the integration services taken from the remote
 * connection, rejects it if its type differs from the expected one, and marks it as existing.
 * Create initializes a fresh item and marks it as new. The test-case helpers fix the type to the
 * remote test-case type and the relation to the tests relation type.
 */
#nullable disable
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization
{
    public class ManagedWorkItemSynchronizerManager : IManagedWorkItemSynchronizerManager
    {
        private readonly IManagedWorkItemSynchronizerFactory _synchronizerFactory;
        private readonly RelationTypes _relationTypes;
        private readonly IIntegrationServices _integrationServices;

        public ManagedWorkItemSynchronizerManager(IRemoteConnection remoteConnection, IManagedWorkItemSynchronizerFactory synchronizerFactory, RelationTypes _relationTypes)
        {
            _synchronizerFactory = synchronizerFactory;
            this._relationTypes = _relationTypes;
            // Read from the connection once, so every lookup, creation and synchronizer built here
            // shares this instance.
            _integrationServices = remoteConnection.IntegrationServices;
            RemoteConnection = remoteConnection;
        }

        public IRemoteConnection RemoteConnection { get; }

        public ManagedWorkItemType GetTestCaseWorkItemType()
        {
            return _integrationServices.GetTestCaseWorkItemType();
        }

        public ManagedWorkItemSynchronizer OpenTestCase(TestCaseIdentifier testCaseId)
        {
            return Open(testCaseId, GetTestCaseWorkItemType(), _relationTypes.TestsRelationType);
        }

        public ManagedWorkItemSynchronizer CreateTestCase()
        {
            return Create(GetTestCaseWorkItemType(), _relationTypes.TestsRelationType);
        }

        public ManagedWorkItemSynchronizer Open(ManagedWorkItemIdentifier id, ManagedWorkItemType workItemType, RelationType defaultRelationType)
        {
            var managedWorkItem = GetManagedWorkItem(id, workItemType);
            // A lookup by ID can return an item of another type, for example when a local ID link
            // points at a non-test-case item; this throws RemoteArtifactTypeUnexpected instead of
            // synchronizing into the wrong kind of item.
            if (!(managedWorkItem.Type).Equals(workItemType))
                throw new BelroDorException(ErrorCode.RemoteArtifactTypeUnexpected, $"The work item with id #{id} is of type '{managedWorkItem.Type}', but type '{workItemType}' was expected. Check the ID link of the related local artifact.");
            // False marks the item as already existing remotely, in contrast to Create below.
            return _synchronizerFactory.CreateSynchronizer(managedWorkItem, false, defaultRelationType, _integrationServices);
        }

        public ManagedWorkItemSynchronizer Create(ManagedWorkItemType workItemType, RelationType defaultRelationType)
        {
            var managedWorkItem = _integrationServices.InitializeNewManagedWorkItem(workItemType);
            // True tells the synchronizer that the item was only initialized locally and does not
            // exist remotely yet.
            return _synchronizerFactory.CreateSynchronizer(managedWorkItem, true, defaultRelationType, _integrationServices);
        }

        /// <summary>
        /// Only BelroDorIntegrationException is converted, into RemoteArtifactNotFound with the
        /// original message appended and the original kept as the inner exception; any other
        /// exception propagates unchanged.
        /// </summary>
        private ManagedWorkItem GetManagedWorkItem(ManagedWorkItemIdentifier id, ManagedWorkItemType workItemType)
        {
            try
            {
                return _integrationServices.GetManagedWorkItem(id, workItemType);
            }
            catch (Integration.BelroDorIntegrationException ex)
            {
                throw new BelroDorException(ErrorCode.RemoteArtifactNotFound, $"{workItemType} with id #{id} could not be retrieved. {ex.Message}", ex);
            }
        }

    }
}
