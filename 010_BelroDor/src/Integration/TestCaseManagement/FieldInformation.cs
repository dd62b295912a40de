/*
 * Immutable description of one work item field: its identifier, its name and its FieldType, all
 * fixed at construction.
 */
namespace BelroDor.Integration.TestCaseManagement
{
    public class FieldInformation
    {
        public FieldInformation(string fieldIdentifier, string fieldName, FieldType type)
        {
            FieldIdentifier = fieldIdentifier;
            FieldName = fieldName;
            Type = type;
        }

        public string FieldIdentifier { get; }
        public string FieldName { get; }
        public FieldType Type { get; }
    }
}
