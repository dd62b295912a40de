/*
 * Tag read from a code file. It records where in the source the tag was found and exposes the
 * structured parts (prefix, artifact id, label) that artifact links are built from.
 */
using BelroDor.Utils.Code;

namespace BelroDor.Parsing
{
    public class CodeFileLocalTestCaseTag : LocalTestCaseTag, ILocalTestCaseStructuredTag
    {
        public string? Prefix { get; }
        public string ArtifactId { get; }
        public string? ArtifactLabel { get; }
        public CodeSpan SourceSpan { get; }
        /// <summary>
        /// Plain tag: ArtifactId is the tag name; Prefix and ArtifactLabel are left unset.
        /// </summary>
        public CodeFileLocalTestCaseTag(string name, CodeSpan sourceSpan) : base(name)
        {
            SourceSpan = sourceSpan;
            ArtifactId = name;
        }

        /// <summary>
        /// Structured form: the full tag text stays as Name, while the id, prefix and label are
        /// passed separately.
        /// </summary>
        public CodeFileLocalTestCaseTag(string name, CodeSpan sourceSpan, string? prefix, string artifactId, string? artifactLabel) : base(name)
        {
            SourceSpan = sourceSpan;
            Prefix = prefix;
            ArtifactId = artifactId;
            ArtifactLabel = artifactLabel;
        }
    }
}
