/*
 * Holds an issue's fields. Common fields are typed properties. Every other JSON field lands in
 * AdditionalFields, keyed by field id, through JsonExtensionData. Labels and Issuelinks start as
 * empty arrays rather than null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    [System.Diagnostics.DebuggerDisplay("{Summary} (project: {Project})")]
    public class IssueBeanFields
    {
        public ProjectDetails Project { get; set; }

        public IssueTypeDetails IssueType { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? Updated { get; set; }

        public DateTime? LastViewed { get; set; }

        public string Summary { get; set; }

        public string[] Labels { get; set; } = Array.Empty<string>();

        public User Creator { get; set; }

        public User Reporter { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalFields { get; set; }

        /// <summary>
        /// Returns defaultValue when AdditionalFields is null or has no entry for fieldId.
        /// Otherwise it casts the stored object directly, so a value held as a different type
        /// throws InvalidCastException instead of returning the default.
        /// </summary>
        public TValue GetAdditionalFieldValue<TValue>(string fieldId, TValue defaultValue = default(TValue))
        {
            if (AdditionalFields != null && AdditionalFields.TryGetValue(fieldId, out object value))
                return (TValue) value;
            return defaultValue;
        }

        public IssueLink[] Issuelinks { get; set; } = Array.Empty<IssueLink>();
    }
}
