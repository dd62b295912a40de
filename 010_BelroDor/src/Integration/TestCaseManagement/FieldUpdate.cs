/*
 * Immutable record of one field change, holding the update mode, the field id and the raw value.
 */
namespace BelroDor.Integration.TestCaseManagement
{
    public class FieldUpdate
    {
        public FieldUpdateMode UpdateMode { get; }
        public string FieldId { get; }

        public object Value { get; }
        /// <summary>
        /// Null when Value is null, otherwise Value.ToString(), so 42 becomes "42".
        /// </summary>
        public string ValueAsString => Value?.ToString();

        public FieldUpdate(FieldUpdateMode updateMode, string fieldId, object value)
        {
            UpdateMode = updateMode;
            FieldId = fieldId;
            Value = value;
        }
    }
}
