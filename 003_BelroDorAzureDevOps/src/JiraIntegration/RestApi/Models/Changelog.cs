/*
 * Model of one change history entry: an id, an optional creation time, the changed items and
 * history metadata.
 */
using System;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class Changelog
    {
        public string Id { get; set; }
        public DateTime? Created { get; set; }        
        public ChangeDetails[] Items { get; set; }
        public HistoryMetadata HistoryMetadata { get; set; }
    }
}
