/*
 * Reference to a test case's script, carrying only its Self value.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class TestCaseTestScriptLink
    {
        public string Self { get; set; }
    }
}
