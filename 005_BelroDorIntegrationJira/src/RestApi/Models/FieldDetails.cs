/*
 * Describes one field as returned by GetFields or CreateCustomField. Unless they are set, Custom
 * starts false, while Orderable, Navigable and Searchable start true.
 */
namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class FieldDetails
    {
        public string Id { get; set; }
        public string Key { get; set; }

        public string Name { get; set; }

        public string[] ClauseNames { get; set; }

        public bool Custom { get; set; } = false;

        public bool Orderable { get; set; } = true;

        public bool Navigable { get; set; } = true;

        public bool Searchable { get; set; } = true;

        public Scope Scope { get; set; }

        public JsonTypeBean Schema { get; set; }
    }
}
