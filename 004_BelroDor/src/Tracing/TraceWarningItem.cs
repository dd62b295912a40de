using System;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;

namespace BelroDor.Tracing;

/// <summary>
/// A warning handed to <see cref="IBelroDorTracer.TraceWarning"/>. A warning made from a message
/// alone has no specified code (Unknown).
/// </summary>
public class TraceWarningItem
{
    public WarningCode WarningCode { get; }
    public string Message { get; }
    public string AdditionalVerboseMessage { get; set; }
    public bool ApplyExtraEmphasis { get; set; }
    public Exception Exception { get; set; }
    /// <summary>
    /// Where the warning comes from, when it concerns one artifact or source document.
    /// </summary>
    public ILocalArtifact LocalArtifact { get; set; }
    public ISourceReference SourceReference { get; set; }
    public IArtifactSyncContext ArtifactSyncContext { get; set; }
    public bool HasSpecifiedWarningCode => WarningCode != WarningCode.Unknown;

    public TraceWarningItem(WarningCode warningCode, string message)
    {
        WarningCode = warningCode;
        Message = message;
    }

    public TraceWarningItem(string message) : this(WarningCode.Unknown, message)
    {
    }
}
