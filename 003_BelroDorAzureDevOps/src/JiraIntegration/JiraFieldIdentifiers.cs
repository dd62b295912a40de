/*
 * Holds the Jira JSON field names used when reading or writing issues, such as summary, labels,
 * timestamps, issue type, project and issue links.
 */
namespace BelroDor.AzureDevOps.JiraIntegration
{
    public class JiraFieldIdentifiers
    {
        public const string Summary = "summary";
        public static string Labels = "labels";
        public static string Updated = "updated";
        public static string Created = "created";
        public static string Description = "description";
        public const string IssueType = "issuetype";
        public const string Project = "project";
        public static string Issuelinks = "issuelinks";
    }
}
