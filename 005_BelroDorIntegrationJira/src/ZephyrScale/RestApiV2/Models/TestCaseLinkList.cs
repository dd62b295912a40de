/*
 * Links of a test case: its Self value, its linked issues and its web links.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class TestCaseLinkList
    {
        public string Self { get; set; }

        public IssueLink[] Issues { get; set; }

        public WebLink[] WebLinks { get; set; }

    }
}
