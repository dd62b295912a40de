/*
 * Project category model: self link, id, name and description.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class UpdatedProjectCategory
    {
        public string Self { get; set; }
        public string Id { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }
    }
}
