/*
 * Custom field definition; the V1 API reads arrays of these per project for test cases and posts
 * one to create a field.
 */
namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class CustomField
    {
        public string ProjectKey { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Category { get; set; }
        public bool Archived { get; set; }
        public int Index { get; set; }
        public int Id { get; set; }
        public int ProjectId { get; set; }
    }
}
