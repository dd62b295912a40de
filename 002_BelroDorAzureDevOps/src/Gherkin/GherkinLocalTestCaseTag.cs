/*
 * Wraps a Gherkin tag and splits its name, without the leading @, on ':' into prefix, artifact id
 * and optional label; e.g. "@tc:123:Login" gives "tc", "123" and "Login", while a tag without ':'
 * has none of them.
 */
using Gherkin.Ast;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.Gherkin
{
    public class GherkinLocalTestCaseTag : ILocalTestCaseStructuredTag
    {
        public Tag GherkinTag { get; }

        public string Name { get; }
        private readonly string[] _tagParts;

        public GherkinLocalTestCaseTag(Tag gherkinTag)
        {
            GherkinTag = gherkinTag;

            Name = gherkinTag.Name.TrimStart('@');
            _tagParts = Name.Split(':');
        }

        public string Prefix => _tagParts.Length > 1 ? _tagParts[0] : null;
        public string ArtifactId => _tagParts.Length > 1 ? _tagParts[1] : null;
        public string ArtifactLabel => _tagParts.Length > 2 ? _tagParts[2] : null;
    }
}
