/*
 * Describes one link to a work item. WorkItemId is only a numeric view over WorkItemIdentifier, so
 * setting either one replaces the same stored identifier. The tracked flag defaults to true under
 * both constructors.
 */
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Analyzing
{
    public class LinkData
    {
        public const string BelroDorLinkComment = "Synched-by-BelroDor";

        public int WorkItemId
        {
            // Reads through WorkItemIdentifier, so an identifier must already be set before this
            // is read.
            get => WorkItemIdentifier.GetExistingNumericId();
            set => WorkItemIdentifier = GenericWorkItemIdentifier.CreateExistingFromNumericId(value);
        }

        public WorkItemIdentifier WorkItemIdentifier { get; set; }

        public string Type { get; set; }
        public string Comment { get; set; }
        public string LinkTemplate { get; set; }

        /// <summary>
        /// Indicates if this link is tracked by BelroDor or should be removed
        /// </summary>
        public bool IsTrackedLink { get; set; } = true;

        [System.Obsolete("Use " + nameof(IsTrackedLink) + " instead")]
        public bool IsBelroDorLink => IsTrackedLink;

        /// <summary>
        /// The tag that initiated this link
        /// </summary>
        public ILocalTestCaseTag SourceTag { get; set; }

        public LinkData()
        {
        }

        /// <summary>
        /// Type defaults to null and tracking to true, matching what the parameterless constructor
        /// leaves in place.
        /// </summary>
        public LinkData(WorkItemIdentifier workItemIdentifier, string type = null, bool isTrackedLink = true)
        {
            WorkItemIdentifier = workItemIdentifier;
            Type = type;
            IsTrackedLink = isTrackedLink;
        }
    }
}
