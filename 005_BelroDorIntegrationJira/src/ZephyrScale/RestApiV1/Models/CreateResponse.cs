/*
 * Holds the key that the API returns when an entity is created.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class CreateResponse
    {
        public string Key { get; set; }
    }
}
