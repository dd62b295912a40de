/*
 * Decides a local/remote conflict from a message, both sides' sync data and hashes, and a keyword
 * parser.
 */
using BelroDor.Analyzing;
using BelroDor.Integration;
using BelroDor.Parsing;

namespace BelroDor.Tracing;

public interface IConflictResolver
{
    ConflictResolutionResult ResolveConflict(string message, ArtifactSyncData local, ArtifactSyncData remote, TestCaseHash localHash, TestCaseHash remoteHash, IKeywordParser keywordParser);
}
