/*
 * Hands out one shared telemetry service, built on first use, and reads a dev-mode switch from the
 * environment.
 */
using System;

namespace BelroDor.AzureDevOps.EventTracking
{
    public static class TelemetryService
    {
        internal const string DiagCategory = "Telemetry";
        private const string BELRODOR_DEV_MODE_ENV = "BELRODOR_DEV_MODE";

        private static ITelemetryService _instance;
        public static ITelemetryService Instance => _instance ?? (_instance = new AppInsightsTelemetryService(false));

        internal static void SetTestMode()
        {
            _instance = new AppInsightsTelemetryService(true);
        }

        /// <summary>
        /// Only the exact value "1" enables dev mode. An unset variable gives false.
        /// </summary>
        public static bool IsDevMode => "1".Equals(Environment.GetEnvironmentVariable(BELRODOR_DEV_MODE_ENV));
    }
}
