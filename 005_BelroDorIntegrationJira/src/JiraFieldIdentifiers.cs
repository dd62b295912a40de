/*
 * Holds Jira field ids as string constants, so the names for summary, issue type, project, labels,
 * timestamps and issue links are written once.
 */
namespace BelroDor.Integration.Jira
{
    public class JiraFieldIdentifiers
    {
        public const string Summary = "summary";
        public const string IssueType = "issuetype";
        public const string Project = "project";
        public const string Labels = "labels";
        public const string Updated = "updated";
        public const string Created = "created";
        public const string Issuelinks = "issuelinks";
    }
}
