/*
 * User reference identified by account id and Self; unlike the other links, it has no numeric id.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV2.Models
{
    public class JiraUserLink
    {
        public string AccountId { get; set; }

        public string Self { get; set; }
    }
}
