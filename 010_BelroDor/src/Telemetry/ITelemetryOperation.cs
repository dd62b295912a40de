/*
 * A disposable telemetry operation that records a command result.
 */
using System;

namespace BelroDor.Telemetry
{
    public interface ITelemetryOperation : IDisposable
    {
        void SetResult(CommandResult commandResult);
    }
}
