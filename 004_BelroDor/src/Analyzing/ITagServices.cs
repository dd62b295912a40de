using System.Collections.Generic;
using BelroDor.Parsing;
using BelroDor.Synchronization;

namespace BelroDor.Analyzing;

/// <summary>
/// Reads BelroDor's information (links, test case and requirement IDs, attachments) from the tags
/// of a local artifact. Implemented by <c>BelroDor.Synchronization.TagServices</c>.
/// </summary>
public interface ITagServices
{
    /// <summary>
    /// The link to the test case from the test case tag; null when there is none.
    /// </summary>
    IdLink GetTestCaseLinkFromTags(IEnumerable<ILocalArtifactTag> tags);

    /// <summary>
    /// The link to the requirement of a requirement synchronization; null when there is none.
    /// </summary>
    ResourceLink GetRequirementLinkFromTags(IEnumerable<ILocalArtifactTag> tags, RequirementSynchronizationSpecification requirementSynchronization);

    /// <summary>
    /// The tags to synchronize (BelroDor's own tags left out).
    /// </summary>
    string[] GetTagData(IArtifactSyncContext artifactSyncContext);

    string[] GetNotSupportedLocalTags(IArtifactSyncContext artifactSyncContext);

    string[] GetRemovedTags(IArtifactSyncContext artifactSyncContext);

    /// <summary>
    /// The links that the tags of the artifact specify with the link prefixes of the settings.
    /// </summary>
    LinkData[] GetLinkData(IArtifactSyncContext artifactSyncContext);

    LinkData[] GetLinkData(IArtifactSyncContext artifactSyncContext, IEnumerable<ResourceLinkSpecification> linkSpecifications);

    bool TryParseTagName(string tagName, out string prefix, out string resourceId, out string resourceLabel);

    AttachedFileData[] GetAttachedFileData(ILocalArtifact localArtifact, LocalArtifactAnalyzerArgs args);
}
