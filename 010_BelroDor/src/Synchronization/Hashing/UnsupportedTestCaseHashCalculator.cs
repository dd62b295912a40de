/*
 * Acts as the calculator for a hash version that can no longer be computed: every calculation
 * returns null and the flags hash is 0. It can still recognize stored hashes, and it can produce
 * the removed-local-item marker for its version.
 */
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Integration;

namespace BelroDor.Synchronization.Hashing
{
    public class UnsupportedTestCaseHashCalculator : ITestCaseHashCalculator
    {
        public UnsupportedTestCaseHashCalculator(int hashVersion, string hashPrefix = null)
        {
            HashPrefix = hashPrefix;
            HashVersion = hashVersion;
        }

        public string HashPrefix { get; }
        public int HashVersion { get; }

        /// <summary>
        /// The marker is the shared constant, preceded by the optional prefix.
        /// </summary>
        public string RemovedLocalItemHashValue => HashPrefix + SharedCalculationLogic.RemovedLocalItemHashValue;

        public TestCaseHash CalculateForLocal(ArtifactSyncData artifactSyncData)
        {
            return null;
        }

        public TestCaseHash CalculateForRemote(ArtifactSyncData artifactSyncData)
        {
            return null;
        }

        public TestCaseHash CalculateForRemoteWithUntrackedLinks(ArtifactSyncData artifactSyncData)
        {
            return null;
        }

        public TestCaseHash GetRemovedLocalItemHash()
        {
            return new TestCaseHash(HashVersion, RemovedLocalItemHashValue, isRemovedLocalItem: true);
        }

        public TestCaseHash ParseHash(string hashValue)
        {
            // With a null prefix every value is accepted, which makes this a catch-all parser. A
            // value counts as a removed local item only when it equals the prefixed marker
            // exactly.
            if (HashPrefix == null || hashValue.StartsWith(HashPrefix))
                return new TestCaseHash(HashVersion, hashValue, isRemovedLocalItem: RemovedLocalItemHashValue.Equals(hashValue));
            return null;
        }


        public int CalculateFlagsHash(ArtifactSyncData artifactSyncData, BelroDorConfiguration configuration)
        {
            return 0;
        }
    }
}
