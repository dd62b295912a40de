/*
 * Parses a remote work item into artifact sync data with a keyword parser.
 */
using BelroDor.Analyzing;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;

namespace BelroDor.Synchronization
{
    public interface IRemoteTestCaseParser
    {
        ArtifactSyncData ParseSourceData(ManagedWorkItem managedWorkItem, IKeywordParser keywordParser);
    }
}
