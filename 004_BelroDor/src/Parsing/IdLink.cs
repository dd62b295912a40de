/*
 * A resource link whose ID is the text of a work item identifier. Its type is always the general
 * work item type.
 */
using BelroDor.Synchronization;

namespace BelroDor.Parsing
{
    public class IdLink : ResourceLink
    {
        public ManagedWorkItemIdentifier Id { get; }

        public IdLink(ManagedWorkItemIdentifier id, string linkPrefix) : base(id.ToString(), GeneralWorkItemArtifactType, linkPrefix)
        {
            Id = id;
        }
    }
}
