/*
 * Carries one configuration warning: a code, a message, and optionally the file and the formatted
 * JSON it refers to.
 */
namespace BelroDor.Configuration
{
    public class ConfigurationWarning
    {
        public ConfigurationWarningCode WarningCode { get; set; }

        public string Message { get; set; }

        public string FilePath { get; set; }

        public string FormattedJsonString { get; set; }

        /// <summary>
        /// True only when the code's numeric value is above Unspecified, so warnings built with the
        /// message-only constructor report false.
        /// </summary>
        public bool HasSpecifiedWarningCode =>  (int)WarningCode > (int)ConfigurationWarningCode.Unspecified;

        public ConfigurationWarning() { }

        public ConfigurationWarning(ConfigurationWarningCode warningCode, string message, string filePath = null, string formattedJsonString = null) 
        {
            WarningCode = warningCode;
            Message = message;
            FilePath = filePath;
            FormattedJsonString = formattedJsonString;
        }

        /// <summary>
        /// Delegates to the full constructor with the code set to Unspecified.
        /// </summary>
        public ConfigurationWarning(string message, string filePath = null, string formattedJsonString = null) : this(ConfigurationWarningCode.Unspecified, message, filePath, formattedJsonString) {}

    }
}
