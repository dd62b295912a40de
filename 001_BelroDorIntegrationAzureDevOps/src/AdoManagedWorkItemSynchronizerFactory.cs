/*
 * Creates the Azure DevOps synchronizer for a work item by having the object container build it
 * from the item, the given flags and services, and the configured tag synchronization.
 */
using BoDi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Utils;
using System;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoManagedWorkItemSynchronizerFactory : IManagedWorkItemSynchronizerFactory
    {
        private readonly IObjectContainer _objectContainer;
        private readonly BelroDorSettings _settings;

        public AdoManagedWorkItemSynchronizerFactory(IObjectContainer _objectContainer, BelroDorSettings _settings)
        {
            this._objectContainer = _objectContainer;
            this._settings = _settings;
        }

        public ManagedWorkItemSynchronizer CreateSynchronizer(ManagedWorkItem managedWorkItem, bool isNew, RelationType defaultRelationType, IIntegrationServices integrationServices)
        {
            // Only AdoManagedWorkItem instances are accepted, because the synchronizer casts its
            // item to that type; anything else, including null, fails with ArgumentException.
            if (!(managedWorkItem is AdoManagedWorkItem adoManagedWorkItem))
                throw new ArgumentException($"Managed work item is not of type {nameof(AdoManagedWorkItem)}", nameof(managedWorkItem));

            return _objectContainer.CreateWithResolvedArgs<AdoManagedWorkItemSynchronizer>(adoManagedWorkItem, isNew, defaultRelationType, _settings.TagSynchronization, integrationServices);
        }
    }
}
