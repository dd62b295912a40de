/*
 * Immutable record of one change to a test case field, holding the field id, the new value and how
 * the update is applied; ValueAsString is null for a null value.
 */
namespace BelroDor.AzureDevOps.Integration.TestCaseManagement
{
    public class FieldUpdate
    {
        public FieldUpdateMode UpdateMode { get; }
        public string FieldId { get; }
        public object Value { get; }

        public string ValueAsString => Value?.ToString();

        public FieldUpdate(FieldUpdateMode updateMode, string fieldId, object value)
        {
            UpdateMode = updateMode;
            FieldId = fieldId;
            Value = value;
        }
    }
}
