namespace BelroDor.Integration.Jira.RestApi.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// The Edit Issue body
    /// </summary>
    public class EditIssueBody
    {
        /// <summary>
        /// Gets or sets the metadata for the audit history.
        /// </summary>
        /// <value>
        /// The history metadata.
        /// </value>
        public HistoryMetadata HistoryMetadata { get; set; }

        /// <summary>
        /// Gets or sets the fields.
        /// </summary>
        /// <value>
        /// The fields.
        /// </value>
        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Gets or sets the update.
        /// </summary>
        /// <value>
        /// The update.
        /// </value>
        public Dictionary<string, UpdateVerbValue[]> Update { get; set; } = new Dictionary<string, UpdateVerbValue[]>();

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        /// <value>
        /// The properties.
        /// </value>
        public List<EntityProperty> Properties { get; set; } = new List<EntityProperty>();
    }
}
