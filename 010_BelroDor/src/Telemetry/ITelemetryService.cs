using System;
using BelroDor.Tracing;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelroDor.Telemetry
{
    public interface ITelemetryService
    {
        void SetTracer(IBelroDorTracer tracer);
        /// <summary>
        /// Turns off usage statistics.
        /// </summary>
        void DisableStats();
        /// <summary>
        /// Dispose the returned operation to end it.
        /// </summary>
        ITelemetryOperation StartOperation(string operationName, IDictionary<string, string> properties = null);
        /// <summary>
        /// Await before the process ends, or data still in flight may be lost.
        /// </summary>
        Task WaitToFinish();


        void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        void TrackMetric(string metricName, double value, IDictionary<string, string> properties = null);
        /// <summary>
        /// The type decides whether the error counts as a product error or a user error.
        /// </summary>
        void TrackException(Exception exception, TelemetryExceptionType type, string errorId = null, IDictionary<string, string> properties = null);

        void LogDiag(string message);
    }
    public enum TelemetryExceptionType
    {
        /// <summary>
        /// Unhandled error not put into one of the finer types below.
        /// </summary>
        Unhandled,
        /// <summary>
        /// UnhandledCritical: A user or systematic issue outside a bug. e.g. Insufficient permissions (HTTP 401), Network unreachable / firewall outage for configured cloud endpoint, insufficient disk space, Timeout to connect to cloud server
        /// </summary>
        UnhandledCritical,
        /// <summary>
        /// Internal: An actual product error that we want to track and fix
        /// </summary>
        Internal,
        /// <summary>
        /// UserError: A user or systematic issue outside a bug (e.g. invalid YAML syntax, invalid config, invalid parameters). Also a useful metric for telemetry (can record invalid command line args used by the customers)
        /// </summary>
        UserError
    }
}
