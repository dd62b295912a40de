/*
 * Holds one requirement found in a source document: its text, tags, acceptance criteria and sync
 * specification. Only the ID and prefix of its resource link are kept.
 */
using BelroDor.Synchronization;

namespace BelroDor.Parsing
{
    public class GenericLocalRequirement : ILocalRequirement
    {
        public GenericLocalRequirement(string name, string description, ILocalArtifactTag[] tags, ResourceLink resourceLink, AcceptanceCriteria acceptanceCriteria, RequirementSynchronizationSpecification requirementSynchronization, object sourceObject = null)
        {
            Name = name;
            Description = description;
            Tags = tags;
            // A null resourceLink yields a null IdLink. Otherwise only ResourceId and LinkPrefix
            // carry over; label, type and source tag are dropped.
            IdLink = resourceLink == null ? null : new IdLink(GenericManagedWorkItemIdentifier.CreateExisting(resourceLink.ResourceId), resourceLink.LinkPrefix);
            RequirementSynchronization = requirementSynchronization;
            AcceptanceCriteria = acceptanceCriteria;
            SourceObject = sourceObject;
        }

        public string Name { get; }

        public string Description { get; }

        public ILocalArtifactTag[] Tags { get; }

        public IdLink IdLink { get; }

        public RequirementSynchronizationSpecification RequirementSynchronization { get; }

        public AcceptanceCriteria AcceptanceCriteria { get; }

        public object SourceObject { get; }
    }
}
