/*
 * Describes a link from a local artifact to a remote resource. It holds the ID, type, optional
 * prefix and label, and the tag it was read from.
 */
namespace BelroDor.Parsing
{
    public class ResourceLink
    {
        public const string GeneralWorkItemArtifactType = "__workItem";

        public string ResourceId { get; }

        public string ResourceType { get; }

        public string LinkPrefix { get; }

        public string Label { get; }

        public ILocalArtifactTag SourceTag { get; }

        public ResourceLink(string resourceId, string resourceType = GeneralWorkItemArtifactType, string linkPrefix = null, string label = null, ILocalArtifactTag sourceTag = null)
        {
            ResourceId = resourceId;
            ResourceType = resourceType;
            SourceTag = sourceTag;
            Label = label;
            LinkPrefix = linkPrefix;
        }

        /// <summary>
        /// A structured tag supplies its ID, prefix and label. Any other tag uses its whole name as
        /// the ID, with no prefix and the general type.
        /// </summary>
        public static ResourceLink CreateFromSourceTag(ILocalArtifactTag sourceTag)
        {
            if (sourceTag is ILocalArtifactStructuredTag sourceStructuredTag)
            {
                return new ResourceLink(sourceStructuredTag.ResourceId, linkPrefix: sourceStructuredTag.Prefix, label: sourceStructuredTag.ResourceLabel, sourceTag: sourceTag);
            }
            
            return new ResourceLink(sourceTag.Name, sourceTag: sourceTag);
        }
    }
}
