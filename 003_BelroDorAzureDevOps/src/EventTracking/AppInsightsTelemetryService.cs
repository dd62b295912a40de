/*
 * Sends the program's telemetry to Application Insights through a TelemetryClient built from its
 * own service collection, and acts as initializer, processor factory and processor of that
 * pipeline. Each item is stamped by Initialize, then filtered and adjusted in Process before being
 * forwarded to the next processor. StartOperation returns AppInsightsTelemetryOperation wrappers
 * that call back into OnOperationSetResult. Until SetTracer is called, diagnostic logging is
 * skipped. DisableStats affects items processed after it is called, and WaitToFinish flushes
 * pending items.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.ApplicationInsights.Extensibility.Implementation.Tracing;
using Microsoft.ApplicationInsights.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using BelroDor.AzureDevOps.Tracing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BelroDor.Utils;

namespace BelroDor.AzureDevOps.EventTracking
{
    internal class AppInsightsTelemetryService : ITelemetryInitializer, ITelemetryService, ITelemetryProcessorFactory, ITelemetryProcessor
    {
        private const string DEV_CONNECTION_STRING = "InstrumentationKey=<dev-instrumentation-key>;IngestionEndpoint=https://northeurope-2.in.applicationinsights.azure.com/;LiveEndpoint=https://northeurope.livediagnostics.monitor.azure.com/";
        private const string PROD_CONNECTION_STRING = "InstrumentationKey=<prod-instrumentation-key>;IngestionEndpoint=https://northeurope-2.in.applicationinsights.azure.com/;LiveEndpoint=https://northeurope.livediagnostics.monitor.azure.com/";

        private readonly string _sessionId;
        private readonly TelemetryClient _telemetryClient;
        private ITelemetryProcessor _nextProcessor;
        private IBelroDorTracer _tracer;
        private bool _disableStats;
        private readonly bool _isEulaMay2023;

        public AppInsightsTelemetryService(bool isTestMode = false)
        {
            // One id per service instance, in 32-hex-digit form without hyphens, shared by every
            // item this service initializes.
            _sessionId = Guid.NewGuid().ToString("N");
            // Fixed once at construction by comparing today's date with a cutoff; Process uses it
            // to decide whether license usage events may pass while stats are disabled.
            _isEulaMay2023 = DateTime.Today >= new DateTime(2023, 05, 01);

            var isDevMode = TelemetryService.IsDevMode;

            var services = new ServiceCollection();
            services.AddApplicationInsightsTelemetryWorkerService(options =>
            {
                // Dev mode chooses between the two built-in connection strings; the settings below
                // switch off automatic collectors such as dependency tracking, performance
                // counters, heartbeats and adaptive sampling, while keeping the diagnostics module
                // on.
                options.ConnectionString = isDevMode ? DEV_CONNECTION_STRING : PROD_CONNECTION_STRING;
                options.ApplicationVersion = AppEnvironment.ProductVersion;
                options.DeveloperMode = isDevMode;
                options.DeveloperMode = false;

                // Disable unwanted features
                options.EnableQuickPulseMetricStream = false;
                options.EnableDependencyTrackingTelemetryModule = false;
                options.EnableDebugLogger = false;
                options.EnablePerformanceCounterCollectionModule = false;
                options.EnableAdaptiveSampling = false;
                options.EnableHeartbeat = false;
                options.EnableAppServicesHeartbeatTelemetryModule = false;
                options.EnableAzureInstanceMetadataTelemetryModule = false;

                options.EnableEventCounterCollectionModule = false;
                options.EnableDiagnosticsTelemetryModule = true;
            });

            // Replaces the default channel with an in-memory one that sends buffered items every
            // ten seconds; items tracked since the last send stay buffered until the next send or
            // a flush.
            services.AddSingleton<ITelemetryChannel>(new InMemoryChannel { SendingInterval = TimeSpan.FromSeconds(10) });

            // remove all unwanted telemetry
            if (isTestMode)
            {
                // In test mode the test processor is registered instead of this one; it writes
                // each item's label to the debugger log and never calls a next processor, so items
                // go no further down the chain.
                services.AddApplicationInsightsTelemetryProcessor<TestTelemetryProcessor>();
            }
            else
            {
                // Registering this instance as the factory makes the SDK call Create with the rest
                // of the chain, placing Process in front of it.
                services.AddSingleton<ITelemetryProcessorFactory>(_ => this);
            }
            // Adds this instance as an initializer so each item gets the session id and shared
            // properties.
            services.Configure<TelemetryConfiguration>(o => { o.TelemetryInitializers.Add(this); });

            var serviceProvider = services.BuildServiceProvider();
            _telemetryClient = serviceProvider.GetRequiredService<TelemetryClient>();
        }

        public void SetTracer(IBelroDorTracer tracer)
        {
            _tracer = tracer;
            // The SDK's own trace output is routed into the tracer only when the tracer enables
            // the Telemetry diagnostics category.
            if (tracer.IsDiagCategoryEnabled("Telemetry"))
            {
                var telemetryDiagModule = new FileDiagnosticsTelemetryModule { Severity = EventLevel.Verbose.ToString() };
                // The module keeps its TraceSource in a non-public field named traceSource, read
                // here by reflection; if the field is missing or holds nothing, the result is null
                // and the failure is only logged.
                var traceSource = (TraceSource)telemetryDiagModule.GetType().GetField("traceSource", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(telemetryDiagModule);
                if (traceSource == null)
                {
                    tracer.LogDiag("Telemetry", "Unable to register listener");
                }
                else
                {
                    tracer.LogDiag("Telemetry", "Telemetry trace listener enabled. Log file: " + Path.Combine(telemetryDiagModule.LogFilePath, telemetryDiagModule.LogFileName));
                    traceSource.Listeners.Add(new TelemetryDiagListener(tracer));
                }
            }
        }

        public void DisableStats()
        {
            _disableStats = true;
        }

        public ITelemetryOperation StartOperation(string operationName, IDictionary<string, string> properties = null)
        {
            return new AppInsightsTelemetryOperation<RequestTelemetry>(_telemetryClient.StartOperation<RequestTelemetry>(operationName), this, properties);
        }

        void ITelemetryInitializer.Initialize(ITelemetry telemetry)
        {
            telemetry.Context.Session.Id = _sessionId;
            TelemetryServiceEvents.SetDefaultProperties(telemetry);
            TelemetryServiceEvents.SetDynamicProperties(telemetry);
        }

        public async Task WaitToFinish()
        {
            _tracer?.LogDiag("Telemetry", "WaitToFinish...");
            try
            {
                // Passes FlushAsync and a two-second span to AsyncTaskHelper.CancelAfterAsync; any
                // exception from it is caught and only logged, so callers can await this at
                // shutdown without handling errors.
                var result = await AsyncTaskHelper.CancelAfterAsync<bool>(_telemetryClient.FlushAsync, TimeSpan.FromSeconds(2), CancellationToken.None, true);
                _tracer?.LogDiag("Telemetry", $"WaitToFinish result: {result}");
            }
            catch (System.Exception ex)
            {
                _tracer?.LogDiag("Telemetry", "WaitToFinish failed", ex);
            }
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
        {
            _telemetryClient.TrackEvent(eventName, properties, metrics);
        }

        public void TrackMetric(string metricName, double value, IDictionary<string, string> properties = null)
        {
            _telemetryClient.TrackMetric(metricName, value, properties);
        }

        public void TrackException(System.Exception exception, bool isCritical)
        {
            _telemetryClient.TrackException(new ExceptionTelemetry(exception) { SeverityLevel = isCritical ? SeverityLevel.Critical : SeverityLevel.Error });
        }

        public void LogDiag(string message)
        {
            _tracer?.LogDiag("Telemetry", message);
        }

        public void OnOperationSetResult<TOperation>(TOperation operationTelemetry)
            where TOperation : OperationTelemetry, new()
        {
            // Called from AppInsightsTelemetryOperation.SetResult to refresh dynamic properties on
            // the operation's telemetry when its result is set.
            TelemetryServiceEvents.SetDynamicProperties(operationTelemetry);
        }

        public ITelemetryProcessor Create(ITelemetryProcessor nextProcessor)
        {
            _nextProcessor = nextProcessor;
            return this;
        }

        /// <summary>
        /// Builds a label for diagnostics: the item's Name for events, metrics, requests and
        /// dependencies, otherwise its ToString, followed by the runtime type in parentheses, e.g.
        /// an event named Start gives "Start (EventTelemetry)".
        /// </summary>
        private static string GetTelemetryName(ITelemetry item)
        {
            string telemetryName = item.ToString();
            if (item is EventTelemetry evt)
            {
                telemetryName = evt.Name;
            }
            else if (item is MetricTelemetry met)
            {
                telemetryName = met.Name;
            }
            else if (item is RequestTelemetry req)
            {
                telemetryName = req.Name;
            }
            else if (item is DependencyTelemetry dep)
            {
                telemetryName = dep.Name;
            }
            return telemetryName + " (" + item.GetType().Name + ")";
        }

        public void Process(ITelemetry item)
        {
            // With stats disabled, ordinary items are dropped at the first check, license usage
            // events pass only once the cutoff has been reached, and exceptions always pass; with
            // stats enabled neither check drops anything.
            var isLicenseUsageEvent = item is EventTelemetry evt && TelemetryServiceEvents.IsLicenseUsageEvent(evt.Name);
            var isException = item is ExceptionTelemetry;
            if (_disableStats && !isLicenseUsageEvent && !isException)
            {
                _tracer?.LogDiag("Telemetry", "Skipping telemetry item because of 'disableStats': " + GetTelemetryName(item));
                return;
            }
            if (_disableStats && !_isEulaMay2023 && !isException)
            {
                _tracer?.LogDiag("Telemetry", "Skipping license usage telemetry item because EULA May 2023 is not active yet: " + GetTelemetryName(item));
                return;
            }

            if (item is OperationTelemetry operationTelemetry)
            {
                // When TelemetryContext.OperationDuration has a value, it overrides the measured
                // duration of each operation item passing through.
                if (TelemetryContext.OperationDuration != null)
                {
                    _tracer?.LogDiag("Telemetry", $"Correcting operation duration from {operationTelemetry.Duration} to {TelemetryContext.OperationDuration}.");
                    operationTelemetry.Duration = TelemetryContext.OperationDuration.Value;
                }
            }

            _tracer?.LogDiag("Telemetry", "Processing " + GetTelemetryName(item));

            // Forwarding sends the item on; if Create was never called there is no next processor
            // and the item stops here.
            _nextProcessor?.Process(item);
        }

        /// <summary>
        /// Routes SDK diagnostic trace output to the tracer; Write and WriteLine both log the
        /// message as given, without buffering partial lines.
        /// </summary>
        private class TelemetryDiagListener : TraceListener
        {
            private readonly IBelroDorTracer _tracer;

            public TelemetryDiagListener(IBelroDorTracer tracer)
            {
                _tracer = tracer;
            }

            public override void Write(string message)
            {
                _tracer.LogDiag("Telemetry", message);
            }

            public override void WriteLine(string message)
            {
                _tracer.LogDiag("Telemetry", message);
            }
        }

        private class TestTelemetryProcessor : ITelemetryProcessor
        {
            public TestTelemetryProcessor(ITelemetryProcessor next)
            {
            }

            public void Process(ITelemetry item)
            {
                Debugger.Log(1, "Telemetry", GetTelemetryName(item));
            }
        }
    }
}
