/*
 * Id, self link and key returned by JiraApi.CreateIssue.
 */
using Newtonsoft.Json;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class CreatedIssue
    {
        public string Id { get; set; }
        public string Self { get; set; }
        public string Key { get; set; }
    }
}
