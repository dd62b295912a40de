/*
 * Minimal project reference. Id is numeric here, while Project.Id is a string.
 */
namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class ProjectIdentifiers
    {
        public string Self { get; set; }

        public int Id { get; set; }

        public string Key { get; set; }
    }
}
