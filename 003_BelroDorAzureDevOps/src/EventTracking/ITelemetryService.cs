/*
 * Telemetry contract for events, metrics, exceptions and diagnostic messages, with a tracer hook
 * and a switch that turns statistics off.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.EventTracking
{
    public interface ITelemetryService
    {
        void SetTracer(IBelroDorTracer tracer);
        void DisableStats();
        /// <summary>
        /// Returns an IDisposable operation handle whose CommandResult is set through SetResult.
        /// </summary>
        ITelemetryOperation StartOperation(string operationName, IDictionary<string, string> properties = null);
        Task WaitToFinish();

        void TrackEvent(string eventName, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null);

        void TrackMetric(string metricName, double value, IDictionary<string, string> properties = null);
        void TrackException(Exception exception, bool isCritical);
        void LogDiag(string message);
    }
}
