/*
 * Request body combining direct field values, per-field update verbs, entity properties and
 * history metadata.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class EditIssueBody
    { 
        public HistoryMetadata HistoryMetadata { get; set; }
        /// <summary>
        /// The collections start empty so callers can add entries directly. Dictionary keys keep
        /// their case when written, and empty collections are still sent because only nulls are
        /// dropped.
        /// </summary>
        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, UpdateVerbValue[]> Update { get; set; } = new Dictionary<string, UpdateVerbValue[]>();
        public List<EntityProperty> Properties { get; set; } = new List<EntityProperty>();
    }
}
