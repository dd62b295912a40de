/*
 * Creates ManagedWorkItemSynchronizer instances through the BoDi object container, handing it the
 * caller's work item, new-or-existing flag, default relation type and integration services
 * together with the tag-synchronization settings captured at construction.
 */
#nullable disable
using BoDi;
using BelroDor.Integration;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Utils;

namespace BelroDor.Synchronization
{
    public class ManagedWorkItemSynchronizerFactory : IManagedWorkItemSynchronizerFactory
    {
        private readonly IObjectContainer _objectContainer;
        private readonly BelroDorSettings _settings;

        public ManagedWorkItemSynchronizerFactory(IObjectContainer _objectContainer, BelroDorSettings _settings)
        {
            this._objectContainer = _objectContainer;
            this._settings = _settings;
        }

        public ManagedWorkItemSynchronizer CreateSynchronizer(
            ManagedWorkItem managedWorkItem,
            bool isNew,
            RelationType defaultRelationType,
            IIntegrationServices integrationServices)
        {
            // The explicit arguments are passed positionally, and the container resolves any
            // further constructor dependencies of the synchronizer itself.
            return _objectContainer.CreateWithResolvedArgs<ManagedWorkItemSynchronizer>(
                managedWorkItem, isNew, defaultRelationType, _settings.TagSynchronization, integrationServices);
        }
    }
}
