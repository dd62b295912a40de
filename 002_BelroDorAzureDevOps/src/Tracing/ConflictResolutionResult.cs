/*
 * Lists the outcomes of a local-versus-remote test case conflict, and a resolver that picks one
 * from both sides' source data and hashes.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Diff;

namespace BelroDor.AzureDevOps.Tracing;

public enum ConflictResolutionResult
{
    Unknown,
    Local,
    Remote,
    Skip,
    Quit
}

public interface IConflictResolver
{
    ConflictResolutionResult ResolveConflict(string message, TestCaseSourceData local, TestCaseSourceData remote, TestCaseHash localHash, TestCaseHash remoteHash, IKeywordParser keywordParser);
}
