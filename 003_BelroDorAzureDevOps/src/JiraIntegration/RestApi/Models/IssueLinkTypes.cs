/*
 * Wrapper for a list of link types, read from and written to the JSON property "issueLinkTypes".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    public class IssueLinkTypes
    {
        [JsonProperty("issueLinkTypes")]
        public List<IssueLinkType> LinkTypes { get; set; }
    }
}
