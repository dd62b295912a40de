/*
 * One issue type scheme paired with the ids of its projects.
 */
namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class IssueTypeSchemeProjects
    {
        public IssueTypeScheme IssueTypeScheme { get; set; }

        public string[] ProjectIds { get; set; }
    }
}
