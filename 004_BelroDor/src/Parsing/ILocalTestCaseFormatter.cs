/*
 * Renders artifact sync data as a trace string.
 */
using BelroDor.Analyzing;

namespace BelroDor.Parsing;

public interface ILocalTestCaseFormatter
{
    string ToTraceString(ArtifactSyncData artifactSyncData);
}
