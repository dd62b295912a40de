/*
 * Three-string model of an issue reference: Id, Self link and Key.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class CreatedIssue
    {
        public string Id { get; set; }
        public string Self { get; set; }
        public string Key { get; set; }
    }
}
