/*
 * Builds a synchronizer for one work item from its new flag, default relation type and integration
 * services.
 */
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Synchronization
{
    public interface IManagedWorkItemSynchronizerFactory
    {
        ManagedWorkItemSynchronizer CreateSynchronizer(ManagedWorkItem managedWorkItem, bool isNew, RelationType defaultRelationType, IIntegrationServices integrationServices);
    }
}
