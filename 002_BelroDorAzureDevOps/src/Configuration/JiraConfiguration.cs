/*
 * Checks the Jira settings. A test-management solution must be chosen, and only the
 * Jira-customization solution also demands a steps field, a test case issue type and a non-blank
 * tests link name. Each field or issue reference is checked by JiraIssueOrFieldReference, which
 * requires exactly one of name or id. Every failure is a BelroDorConfigurationException naming the
 * setting path.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class JiraIssueOrFieldReference
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public void CheckConfiguration(string parentConfiguration)
        {
            // Rejects both-set and both-blank, with whitespace-only counting as blank. For
            // example, Name "Steps" with Id "  " passes, while Name "Steps" with Id "10001" fails.
            if (!string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Id) ||
                string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Id))
                throw new BelroDorConfigurationException(
                    $"Either 'name' or 'id' must be specified for '{parentConfiguration}' configuration.");
        }
    }
    public class JiraCustomStepsFieldConfiguration
    {
        public JiraIssueOrFieldReference Field { get; set; }

        public void CheckConfiguration()
        {
            if (Field == null)
                throw new BelroDorConfigurationException("The 'field' setting must be specified for 'jira/customStepsField' configuration.");

            Field.CheckConfiguration("jira/customStepsField");
        }
    }

    public class JiraConfiguration
    {
        public JiraTcmSolution TcmSolution { get; set; }

        public JiraProduct JiraProduct { get; set; }

        /// <summary>
        /// Defaults to "tests". Only the Jira-customization branch rejects a blank value.
        /// </summary>
        public string TestsLinkName { get; set; } = "tests";

        public JiraIssueOrFieldReference TestCaseIssueType { get; set; }

        public JiraCustomStepsFieldConfiguration CustomStepsField { get; set; }

        public string ZephyrScaleAccessToken { get; set; }

        public void CheckConfiguration()
        {
            // Undefined gets its own message here, before the switch, instead of falling to the
            // generic default branch.
            if (TcmSolution == JiraTcmSolution.Undefined)
            {
                throw new BelroDorConfigurationException("The 'tcmSolution' setting must be specified for 'jira' configuration.");
            }

            switch (TcmSolution)
            {
                // Each nested object is null-checked first. A missing section therefore yields the
                // parent-level message, and a present one is checked by its own method.
                case JiraTcmSolution.JiraTcmCustomization:
                    if (CustomStepsField == null)
                        throw new BelroDorConfigurationException($"The 'customStepsField' setting must be specified for 'jira' when 'tcmSolution' is set to '{TcmSolution}'.");
                    CustomStepsField.CheckConfiguration();

                    if (TestCaseIssueType == null)
                    {
                        throw new BelroDorConfigurationException("The 'testCaseIssueType' setting must be specified for 'jira' configuration.");
                    }
                    TestCaseIssueType.CheckConfiguration("jira/testCaseIssueType");

                    if (string.IsNullOrWhiteSpace(TestsLinkName))
                        throw new BelroDorConfigurationException("The 'testsLinkName' setting cannot be set to an empty value.");
                    break;

                // No further settings are checked for these solutions, including
                // ZephyrScaleAccessToken.
                case JiraTcmSolution.ZephyrScale:
                case JiraTcmSolution.ZephyrSquad:
                case JiraTcmSolution.Xray:
                    break;

                // Reached by any enum value not listed above, including integers cast into the
                // enum.
                default:
                    throw new BelroDorConfigurationException($"Invalid 'tcmSolution' value: {TcmSolution}.");
            }
        }
    }
}
