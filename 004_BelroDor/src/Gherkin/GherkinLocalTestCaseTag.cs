#nullable enable

using System;
using GherkinTag = Gherkin.Ast.Tag;
using BelroDor.Parsing;
using BelroDor.Utils.Code;

namespace BelroDor.Gherkin
{
    /// <summary>
    /// Represents a tag of a local test case (scenario or rule).
    /// </summary>
    public class GherkinLocalTestCaseTag : CodeFileLocalTestCaseTag
    {
        /// <summary>
        /// Gets the parsed Gherkin tag.
        /// </summary>
        public GherkinTag GherkinTag { get; }

        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>
        /// <param name="gherkinTag">The parsed Gherkin tag.</param>
        /// <param name="name">The full name of the tag (without the leading "@").</param>
        /// <param name="sourceSpan">The span in the source code the tag was found at.</param>
        /// <param name="prefix">The prefix of the tag or null if the tag has no prefix.</param>
        /// <param name="artifactId">The artifact ID of the tag or null if the tag has no artifact ID.</param>
        /// <param name="artifactLabel">The artifact label (title) of the tag or null if the tag has no artifact title.</param>
        public GherkinLocalTestCaseTag(GherkinTag gherkinTag, string name, CodeSpan sourceSpan, string? prefix, string? artifactId, string? artifactLabel) : base(name, sourceSpan, prefix, artifactId, artifactLabel)
        {
            // Unlike the base values, the parsed Gherkin tag is required, so a null fails here.
            GherkinTag = gherkinTag ?? throw new ArgumentNullException(nameof(gherkinTag));
        }
    }
}
