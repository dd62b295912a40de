/*
 * Tag split into a prefix, a resource ID and a resource label.
 */
namespace BelroDor.Parsing;

public interface ILocalArtifactStructuredTag : ILocalArtifactTag
{
    string Prefix { get; }
    string ResourceId { get; }
    string ResourceLabel { get; }
}
