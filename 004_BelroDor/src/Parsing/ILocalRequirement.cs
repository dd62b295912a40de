/*
 * Local requirement carrying its sync specification, its source object and its acceptance
 * criteria.
 */
using BelroDor.Synchronization;

namespace BelroDor.Parsing;
public interface ILocalRequirement : ILocalArtifact
{
    RequirementSynchronizationSpecification RequirementSynchronization { get; }
    object SourceObject { get; }
    AcceptanceCriteria AcceptanceCriteria { get; }
}
