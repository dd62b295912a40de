#nullable disable
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    /// <summary>
    /// Well-known custom field type identifiers.
    /// </summary>
    public static class CustomFieldType
    {
        /// <summary>
        /// Values are sent as the upper-case type codes shown.
        /// </summary>
        public const string SingleLineText = "SINGLE_LINE_TEXT";
        public const string Decimal = "DECIMAL";
        public const string Number = "NUMBER";
    }
}
