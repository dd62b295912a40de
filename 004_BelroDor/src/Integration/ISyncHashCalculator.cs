/*
 * Computes and parses sync hashes for local and remote test cases, flags and field updates. Every
 * calculation accepts an optional expected hash version that is null when omitted, next to the
 * UsedHashVersion that the calculator reports.
 */
using BelroDor.Analyzing;
using BelroDor.Gherkin;
using BelroDor.Synchronization;

namespace BelroDor.Integration;

public interface ISyncHashCalculator
{
    int UsedHashVersion { get; }
    TestCaseHash CalculateForLocal(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null);
    TestCaseHash CalculateForRemote(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null);
    /// <summary>
    /// This variant also covers untracked links on the remote side.
    /// </summary>
    TestCaseHash CalculateForRemoteWithUntrackedLinks(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null);
    /// <summary>
    /// Returns the hash used for a local item that has been removed.
    /// </summary>
    ScenarioSyncHash GetRemovedLocalItemHash();
    ScenarioSyncHash Parse(string value);

    /// <summary>
    /// Flags and field-update hashes are returned as strings, not as hash objects.
    /// </summary>
    string CalculateFlagsHash(ArtifactSyncData artifactSyncData, int? expectedHashVersion = null);
    
    string CalculateFieldUpdatesHash(IArtifactSyncContext artifactSyncContext, int? expectedHashVersion = null);
}
