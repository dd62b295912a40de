/*
 * Two shorthands wrap their arguments in a TraceWarningItem and pass it to the tracer's own
 * TraceWarning, returning whatever it returns; neither adds logic of its own.
 */
using System;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Synchronization;

namespace BelroDor.Tracing;

/// <summary>
/// Shorthands that build the <see cref="TraceWarningItem"/> for <see cref="IBelroDorTracer.TraceWarning"/>.
/// </summary>
public static class BelroDorTracerExtensions
{
    public static bool TraceWarning(this IBelroDorTracer tracer, WarningCode warningCode, string message, Exception exception = null,
        ILocalArtifact localArtifact = null, ISourceReference sourceReference = null, IArtifactSyncContext artifactSyncContext = null)
    {
        // Only the code and message go through the constructor; the optional context is set by
        // initializer, so arguments left out stay null on the item.
        return tracer.TraceWarning(new TraceWarningItem(warningCode, message)
        {
            Exception = exception,
            LocalArtifact = localArtifact,
            SourceReference = sourceReference,
            ArtifactSyncContext = artifactSyncContext
        });
    }

    public static bool TraceWarning(this IBelroDorTracer tracer, string message)
    {
        return tracer.TraceWarning(new TraceWarningItem(message));
    }
}
