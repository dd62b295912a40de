/*
 * Issue fields model: known fields map to typed properties, and every other JSON property lands in
 * AdditionalFields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace BelroDor.AzureDevOps.JiraIntegration.RestApi.Models
{
    [DebuggerDisplay("{Summary} (project: {Project})")]
    public class IssueBeanFields
    {
        public ProjectDetails Project { get; set; }
        public IssueTypeDetails IssueType { get; set; }

        public DateTime? Created { get; set; }        
        public DateTime? Updated { get; set; }
        public DateTime? LastViewed { get; set; }
        public string Summary { get; set; }

        public User Creator { get; set; }
        public User Reporter { get; set; }

        /// <summary>
        /// These default to empty arrays, so JSON without these properties leaves them empty rather
        /// than null.
        /// </summary>
        public string[] Labels { get; set; } = Array.Empty<string>();
        public IssueLink[] Issuelinks { get; set; } = Array.Empty<IssueLink>();

        /// <summary>
        /// JsonExtensionData collects every JSON property that has no matching member, such as
        /// custom field ids.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalFields { get; set; }        

        /// <summary>
        /// Returns defaultValue when the dictionary is null or the key is missing. A present value
        /// is cast directly, so a stored value of another type throws InvalidCastException.
        /// </summary>
        public TValue GetAdditionalFieldValue<TValue>(string fieldId, TValue defaultValue = default)
        {
            if (AdditionalFields != null && AdditionalFields.TryGetValue(fieldId, out var fieldValue))
                return (TValue) fieldValue;
            return defaultValue;
        }

    }
}
