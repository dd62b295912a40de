/*
 * Describes a link from a local test case to an artifact by id and type. It can also keep the tag
 * it came from, a label and a prefix. CreateFromSourceTag builds a link from a tag.
 */
namespace BelroDor.Parsing
{
    public class ArtifactLink
    {
        public const string GeneralWorkItemArtifactType = "__workItem";

        public string ArtifactId { get; }
        public string ArtifactType { get; }

        public ILocalTestCaseTag? SourceTag { get; }

        public string? Label { get; }
        public string? LinkPrefix { get; }

        public ArtifactLink(string artifactId, string artifactType = GeneralWorkItemArtifactType, ILocalTestCaseTag? sourceTag = null, string? label = null, string? linkPrefix = null)
        {
            ArtifactId = artifactId;
            ArtifactType = artifactType;
            SourceTag = sourceTag;
            Label = label;
            LinkPrefix = linkPrefix;
        }

        public static ArtifactLink CreateFromSourceTag(ILocalTestCaseTag sourceTag)
        {
            // A structured tag supplies the id, label and prefix. Any other tag falls back to its
            // Name as the id and leaves label and prefix null.
            if (sourceTag is ILocalTestCaseStructuredTag tag)
            {
                return new ArtifactLink(tag.ArtifactId, GeneralWorkItemArtifactType, sourceTag, tag.ArtifactLabel, tag.Prefix);
            }
            else
            {
                return new ArtifactLink(sourceTag.Name, GeneralWorkItemArtifactType, sourceTag);
            }
        }
    }
}
