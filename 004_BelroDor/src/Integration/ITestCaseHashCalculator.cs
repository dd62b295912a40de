using BelroDor.Analyzing;
using BelroDor.Configuration;

namespace BelroDor.Integration
{
    /// <summary>
    /// Test case hash calculator with a fixed HashVersion. Unlike ISyncHashCalculator, it takes no
    /// expected version, parses to a TestCaseHash, and returns the flags hash as an int computed
    /// with an explicit configuration.
    /// </summary>
    public interface ITestCaseHashCalculator
    {
        int HashVersion { get; }
        TestCaseHash CalculateForLocal(ArtifactSyncData artifactSyncData);
        TestCaseHash CalculateForRemote(ArtifactSyncData artifactSyncData);
        TestCaseHash CalculateForRemoteWithUntrackedLinks(ArtifactSyncData artifactSyncData);
        TestCaseHash GetRemovedLocalItemHash();
        TestCaseHash ParseHash(string hashValue);
        int CalculateFlagsHash(ArtifactSyncData artifactSyncData, BelroDorConfiguration configuration);
    }
}
