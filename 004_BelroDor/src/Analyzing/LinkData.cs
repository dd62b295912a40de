using BelroDor.Parsing;

namespace BelroDor.Analyzing
{
    /// <summary>
    /// A link of an artifact to another work item. A tracked link is one that BelroDor keeps in
    /// sync (and removes when it is no longer specified).
    /// </summary>
    public class LinkData
    {
        public WorkItemIdentifier WorkItemIdentifier { get; set; }

        public string Type { get; set; }
        public string TargetType { get; set; }
        public string Comment { get; set; }

        public bool IsTrackedLink { get; set; } = true;

        /// <summary>
        /// The local tag that specified the link, if any.
        /// </summary>
        public ILocalArtifactTag SourceTag { get; set; }

        public LinkData()
        {
        }

        public LinkData(WorkItemIdentifier workItemIdentifier, string type = null, bool isTrackedLink = true, string targetType = null)
        {
            WorkItemIdentifier = workItemIdentifier;
            Type = type;
            IsTrackedLink = isTrackedLink;
            TargetType = targetType;
        }
    }
}
