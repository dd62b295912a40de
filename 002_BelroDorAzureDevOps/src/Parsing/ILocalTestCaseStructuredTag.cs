namespace BelroDor.AzureDevOps.Parsing;

/// <summary>
/// Represents a test case tag in the form of <c>@&lt;prefix&gt;:&lt;artifactId&gt;:&lt;422C2627-B547-46C7-92D4-8A01F0553CFC&gt;</c>
/// </summary>
public interface ILocalTestCaseStructuredTag: ILocalTestCaseTag
{
    /// <summary>
    /// The prefix of the tag (e.g. "id" or "artifact" in <c>@&lt;prefix&gt;:&lt;artifactId&gt;:&lt;422C2627-B547-46C7-92D4-8A01F0553CFC&gt;</c>)
    /// </summary>
    string Prefix { get; }

    /// <summary>
    /// The work item type id to be identified.
    /// </summary>
    string ArtifactId { get; }

    /// <summary>
    /// The work item type label to be identified.
    /// </summary>
    string ArtifactLabel { get; }
}
