/*
 * Holds casts from a local artifact to its test case or requirement form. It also holds a plain
 * named tag and a helper that renders a tag name with a leading '@'.
 */
using System.Diagnostics;
using BelroDor.Utils;

namespace BelroDor.Parsing
{
    /// <summary>
    /// Casts that throw a BelroDorException with NotSupported, never returning null, when the
    /// artifact is of the wrong kind.
    /// </summary>
    public static class LocalArtifactExtensions
    {
        public static ILocalTestCase AsLocalTestCase(this ILocalArtifact localArtifact)
        {
            if (localArtifact is ILocalTestCase testCase)
            {
                return testCase;
            }

            throw new BelroDorException(ErrorCode.NotSupported, "The local artifact must be a local test case to perform this operation.");
        }
        
        public static ILocalRequirement AsLocalRequirement(this ILocalArtifact localArtifact)
        {
            if (localArtifact is ILocalRequirement requirement)
            {
                return requirement;
            }

            throw new BelroDorException(ErrorCode.NotSupported, "The local artifact must be a local requirement to perform this operation.");
        }
    }

    /// <summary>
    /// The debugger shows the tag as "@" followed by its name.
    /// </summary>
    [DebuggerDisplay("@{Name}")]
    public class LocalArtifactTag : ILocalArtifactTag
    {
        public LocalArtifactTag(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class LocalArtifactTagExtensions
    {
        public static string GetNameWithAt(this ILocalArtifactTag tag)
        {
            return "@" + tag.Name;
        }
    }
}
