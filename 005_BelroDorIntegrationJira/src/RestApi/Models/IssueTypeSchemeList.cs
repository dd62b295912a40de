/*
 * Expand marker and scheme array returned by GetAllIssueTypeSchemes.
 */
namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class IssueTypeSchemeList
    {
        public string Expand { get; set; }

        public IssueTypeScheme[] Schemes { get; set; }
    }
}
