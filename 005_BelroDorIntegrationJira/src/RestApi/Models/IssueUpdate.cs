/*
 * Request body for CreateIssue and UpdateIssue. Fields sets values by field id, Update holds verb
 * arrays per field, and Properties lists entity properties. All three start empty, not null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class IssueUpdate
    {
        public HistoryMetadata HistoryMetadata { get; set; }
        
        public Dictionary<string, object> Fields { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, UpdateVerbValue[]> Update { get; set; } = new Dictionary<string, UpdateVerbValue[]>();

        public List<EntityProperty> Properties { get; set; } = new List<EntityProperty>();
    }
}
