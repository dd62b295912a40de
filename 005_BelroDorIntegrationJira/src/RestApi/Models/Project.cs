/*
 * Project record as returned by the REST API, with every property settable for deserialization.
 * The nullable flags and dates stay null when a field is absent, and the debugger shows Key and
 * Name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BelroDor.Integration.Jira.RestApi.Models
{
    [DebuggerDisplay("{Key}: {Name}")]
    public class Project
    {
        public string Expand { get; set; }

        public string Self { get; set; }

        public string Id { get; set; }

        public string Key { get; set; }

        public string Description { get; set; }

        public User Lead { get; set; }

        public IssueTypeDetails[] IssueTypes { get; set; }

        public string Url { get; set; }

        public string Email { get; set; }

        public string AssigneeType { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Untyped, so Newtonsoft keeps whatever JSON arrives here as a raw token.
        /// </summary>
        public object Roles { get; set; }

        /// <summary>
        /// Each key of the JSON object maps to its string value.
        /// </summary>
        public Dictionary<string, string> AvatarUrls { get; set; }

        public UpdatedProjectCategory ProjectCategory { get; set; }

        public string ProjectTypeKey { get; set; }

        public bool? Simplified { get; set; }

        public string Style { get; set; }

        public bool? Favourite { get; set; }

        public bool? IsPrivate { get; set; }

        public string Uuid { get; set; }

        public bool? Deleted { get; set; }

        public DateTime? RetentionTillDate { get; set; }

        public DateTime? DeletedDate { get; set; }

        public User DeletedBy { get; set; }

        public bool? Archived { get; set; }

        public DateTime? ArchivedDate { get; set; }

        public User ArchivedBy { get; set; }
    }
}
