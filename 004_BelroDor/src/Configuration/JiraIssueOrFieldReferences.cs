namespace BelroDor.Configuration
{
    /// <summary>
    /// Specifies a reference for an issue or field, either by name or by ID.
    /// </summary>
    public class JiraIssueOrFieldReference
    {
        /// <summary>
        /// Reference the issue or field by ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Reference the issue or field by name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Exactly one of Name and Id must be non-blank; both set or both blank fail.
        /// parentConfiguration only names the setting in the message.
        /// </summary>
        public void CheckConfiguration(string parentConfiguration)
        {
            if ((!string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Id)) ||
                (string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Id)))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.JiraInvalidIssueOrFieldReference, $"Either 'name' or 'id' must be specified for '{parentConfiguration}' configuration.");
            }
        }
    }

    public class JiraCustomStepsFieldConfiguration
    {
        public JiraIssueOrFieldReference Field { get; set; }

        /// <summary>
        /// A missing field is reported with its own code before the name-or-id rule runs on it.
        /// </summary>
        public void CheckConfiguration()
        {
            if (Field == null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.JiraCustomStepsFieldIncomplete, $"The 'field' setting must be specified for 'jira/customStepsField' configuration.");
            }
            Field.CheckConfiguration("jira/customStepsField");
        }
    }
}
