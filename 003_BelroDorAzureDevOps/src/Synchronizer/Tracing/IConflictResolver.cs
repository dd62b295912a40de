/*
 * Given a message, both sides' source data and their hashes, returns which side wins, or skip, or
 * quit.
 */
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public interface IConflictResolver
    {
        ConflictResolutionResult ResolveConflict(string message, TestCaseSourceData local, TestCaseSourceData remote,
            TestCaseHash localHash, TestCaseHash remoteHash);
    }
}
