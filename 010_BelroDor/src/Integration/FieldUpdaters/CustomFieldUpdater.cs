/*
 * Writes a resolved field value directly into a named custom field through the synchronizer. Value
 * updaters and placeholder resolution are handled by the FieldUpdater base.
 */
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;

namespace BelroDor.Integration.FieldUpdaters
{
    public class CustomFieldUpdater : FieldUpdater
    {
        public CustomFieldUpdater(string specifiedFieldName, IFieldValueUpdater[] valueUpdaters, IValuePlaceholderResolver placeholderResolver, bool removeMatchingTags)
            : base(specifiedFieldName, valueUpdaters, placeholderResolver, removeMatchingTags)
        { }

        protected override void PerformUpdate(IArtifactSyncContext artifactSyncContext, ICustomFieldValueSynchronizer synchronizer, object value, IFieldValueUpdater valueUpdater)
        {
            // The value is passed on unchanged, so any conversion is up to the synchronizer.
            synchronizer.SetCustomFieldValue(FieldId, value);
        }
    }
}
