/*
 * Shared members of local artifacts: name, description, tags and ID link.
 */
namespace BelroDor.Parsing;

public interface ILocalArtifact
{
    string Name { get; }
    string Description { get; }
    ILocalArtifactTag[] Tags { get; }
    IdLink IdLink { get; }
}
