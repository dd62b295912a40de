/*
 * Named tag attached to a local artifact.
 */
namespace BelroDor.Parsing;

public interface ILocalArtifactTag
{
    string Name { get; }
}
