namespace BelroDor.Integration.Jira.RestApi.Models
{
    /// <summary>
    /// A reference to a Jira project, as found in issue fields and field scopes.
    /// </summary>
    public class ProjectDetails
    {
        public string Id { get; set; }

        public string Key { get; set; }
    }
}
