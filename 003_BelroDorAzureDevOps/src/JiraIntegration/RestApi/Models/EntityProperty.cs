/*
 * Pairs a key with an arbitrary JSON-serializable value.
 */
namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class EntityProperty
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
}
