/*
 * Immutable tag naming a local artifact found in a code file. It keeps the tag name, the source
 * span it came from, and an optional prefix, resource id and resource label.
 */
using BelroDor.Utils.Code;

namespace BelroDor.Parsing
{
    public class CodeFileLocalArtifactTag : LocalArtifactTag, ILocalArtifactStructuredTag
    {
        public CodeFileLocalArtifactTag(string name, CodeSpan sourceSpan, string? prefix, string? resourceId, string? resourceLabel)
            : base(name)
        {
            Prefix = prefix;
            ResourceId = resourceId;
            ResourceLabel = resourceLabel;
            SourceSpan = sourceSpan;
        }

        /// <summary>
        /// Creates a tag with no prefix, resource id or resource label.
        /// </summary>
        public CodeFileLocalArtifactTag(string name, CodeSpan sourceSpan)
            : this(name, sourceSpan, null, null, null)
        { }

        public string? Prefix { get; }
        public string? ResourceId { get; }
        public string? ResourceLabel { get; }

        public CodeSpan SourceSpan { get; }
    }
}
