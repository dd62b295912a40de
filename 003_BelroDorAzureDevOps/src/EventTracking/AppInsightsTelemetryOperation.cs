/*
 * Wraps an Application Insights operation holder as an ITelemetryOperation. The constructor copies
 * caller properties onto the operation's telemetry, and SetResult records the outcome on that
 * telemetry. Dispose ends the operation through the holder. Before writing the result, SetResult
 * calls back into the owning AppInsightsTelemetryService to refresh dynamic properties.
 */
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.EventTracking
{
    internal class AppInsightsTelemetryOperation<TOperation> : ITelemetryOperation where TOperation : OperationTelemetry, new()
    {
        private readonly IOperationHolder<TOperation> _appInsightsOperation;
        private readonly AppInsightsTelemetryService _telemetryService;

        public AppInsightsTelemetryOperation(IOperationHolder<TOperation> appInsightsOperation, AppInsightsTelemetryService telemetryService, IDictionary<string, string> properties = null)
        {
            _appInsightsOperation = appInsightsOperation ?? throw new System.ArgumentNullException(nameof(appInsightsOperation));
            _telemetryService = telemetryService;
            if (properties != null)
            {
                foreach (var prop in properties)
                {
                    // Indexer assignment, so a key already present on the telemetry is overwritten
                    // rather than added twice.
                    _appInsightsOperation.Telemetry.Properties[prop.Key] = prop.Value;
                }
            }
        }

        public void Dispose()
        {
            _appInsightsOperation.Dispose();
        }

        public void SetResult(CommandResult commandResult)
        {
            _telemetryService.OnOperationSetResult(_appInsightsOperation.Telemetry);
            // Relies on the enum order of CommandResult: RunError and every value after it mark
            // failure, while lower values leave Success as it already was.
            if (commandResult >= CommandResult.RunError)
            {
                _appInsightsOperation.Telemetry.Success = false;
            }

            if (_appInsightsOperation.Telemetry is RequestTelemetry request)
            {
                request.ResponseCode = commandResult.ToString();
            }

            if (_appInsightsOperation.Telemetry is DependencyTelemetry dependency)
            {
                dependency.ResultCode = commandResult.ToString();
            }
        }
    }
}
