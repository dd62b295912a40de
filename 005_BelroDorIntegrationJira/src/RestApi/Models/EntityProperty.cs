/*
 * Key and untyped value pair, listed in IssueUpdate.Properties.
 */
namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class EntityProperty
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }
}
