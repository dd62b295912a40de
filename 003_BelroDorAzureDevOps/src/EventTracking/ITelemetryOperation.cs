/*
 * A disposable tracked operation whose command result can be set.
 */
using System;

namespace BelroDor.AzureDevOps.EventTracking
{
    public interface ITelemetryOperation : IDisposable
    {
        void SetResult(CommandResult commandResult);
    }
}
