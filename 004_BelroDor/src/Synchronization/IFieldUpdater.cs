namespace BelroDor.Synchronization;

/// <summary>
/// Updates one remote field during synchronization.
/// </summary>
public interface IFieldUpdater
{
    /// <summary>
    /// Gets the list of tags that are either removed from the testcase due to updates or are created from an inherited placeholder.
    /// Currently used only for behavior driven related updates.
    /// </summary>
    string[] GetRemovedTags(IArtifactSyncContext artifactSyncContext);
}
