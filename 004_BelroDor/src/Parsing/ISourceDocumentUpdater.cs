using BelroDor.Analyzing;

namespace BelroDor.Parsing;

/// <summary>
/// Records link and content changes for one source document in memory. Nothing reaches the file
/// until Flush is called, so callers must flush after their last change or the changes are lost.
/// </summary>
public interface ISourceDocumentUpdater
{
    /// <summary>
    /// Whether there are outstanding updates to be written.
    /// </summary>
    bool IsDirty { get; }

    /// <summary>
    /// Writes updates to the underlying source document. If <see cref="IsDirty"/> is false, does nothing.
    /// </summary>
    /// <returns>True if file was updated, otherwise false.</returns>
    bool Flush();

    /// <summary>
    /// Adds a link to an artifact that has none yet. Use UpdateArtifactLink when an existing link
    /// must be replaced.
    /// </summary>
    void SetArtifactLink(ILocalArtifact localArtifact, IdLink idLink);
    void UpdateArtifactLink(ILocalArtifact localArtifact, IdLink oldIdLink, IdLink newIdLink);
    void UpdateResourceLink(ILocalArtifact localArtifact, ResourceLink oldResourceLink, ResourceLink newResourceLink);
    /// <summary>
    /// Applies remote content to the local artifact. The local sync data is passed so the updater
    /// can compare it with the transformed remote data.
    /// </summary>
    void UpdateLocalArtifact(ILocalArtifact localArtifact, ArtifactSyncData localArtifactSyncData, ArtifactSyncData transformedRemoteTestCase, IdLink idLink, ResourceLink[] resourceLinks);
}
