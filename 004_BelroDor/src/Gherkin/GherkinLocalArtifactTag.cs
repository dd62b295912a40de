/*
 * A code-file tag that also keeps the Gherkin Tag node it was parsed from, passing name, span,
 * prefix and resource data to the base class.
 */
using System;
using Gherkin.Ast;
using BelroDor.Parsing;
using BelroDor.Utils.Code;

namespace BelroDor.Gherkin
{
    public class GherkinLocalArtifactTag : CodeFileLocalArtifactTag
    {
        public Tag GherkinTag { get; }

        public GherkinLocalArtifactTag(Tag gherkinTag, string name, CodeSpan sourceSpan, string prefix, string resourceId, string resourceLabel) 
            : base(name, sourceSpan, prefix, resourceId, resourceLabel)
        {
            // The Gherkin tag node must not be null.
            GherkinTag = gherkinTag ?? throw new ArgumentNullException(nameof(gherkinTag));
        }
    }
}
