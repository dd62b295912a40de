namespace BelroDor.Integration.Jira.RestApi.Models
{
    /// <summary>
    /// The history entry that Jira records with an issue change: its type and description (the
    /// description carries the synchronized source version).
    /// </summary>
    public class HistoryMetadata
    {
        public string Type { get; set; }

        public string Description { get; set; }
    }
}
