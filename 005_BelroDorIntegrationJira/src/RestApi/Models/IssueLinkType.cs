namespace BelroDor.Integration.Jira.RestApi.Models
{
    /// <summary>
    /// A Jira issue link type: its name and the texts of its inward and outward direction.
    /// </summary>
    public class IssueLinkType
    {
        public string Name { get; set; }

        public string Inward { get; set; }

        public string Outward { get; set; }
    }
}
