namespace BelroDor.Parsing;

/// <summary>
/// A test case tag in the form of <c>@&lt;prefix&gt;:&lt;artifactId&gt;:&lt;label&gt;</c>.
/// </summary>
public interface ILocalTestCaseStructuredTag : ILocalTestCaseTag
{
    string Prefix { get; }
    string ArtifactId { get; }
    string ArtifactLabel { get; }
}
