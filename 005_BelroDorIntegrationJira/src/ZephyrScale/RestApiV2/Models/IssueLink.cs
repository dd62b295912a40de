/*
 * Link from a test case to a Jira issue, giving the issue id, a target string and a link type
 * alongside the inherited id and Self.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class IssueLink : LinkWithNumericId
    {
        public long IssueId { get; set; }

        public string Target { get; set; }

        public IssueLinkType Type { get; set; }

    }
}
