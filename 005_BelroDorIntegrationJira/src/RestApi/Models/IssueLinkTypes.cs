/*
 * Wraps the "issueLinkTypes" JSON array read by GetIssueLinkTypes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    public class IssueLinkTypes
    {
        [JsonProperty(PropertyName = "issueLinkTypes")]
        public List<IssueLinkType> LinkTypes { get; set; }
    }
}
