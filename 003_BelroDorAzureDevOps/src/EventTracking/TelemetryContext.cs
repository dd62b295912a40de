/*
 * Keeps run-wide static values that any code in the assembly can set and read. These include
 * license, remote server, authentication, command flags, project and test-result details, the sync
 * action, and collected metrics. All values live for the whole process and have no locking.
 */
using System;
using System.Collections.Generic;
using BelroDor.AzureDevOps.Licensing;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.EventTracking
{
    internal static class TelemetryContext
    {
        public static string LicenseSupportCode { get; set; }
        public static string LicenseId { get; set; }
        public static LicenseType LicenseType { get; set; }
        public static string RemoteServer { get; set; }
        public static string RemoteServerApiVersion { get; set; }

        /// <summary>
        /// Starts as "conf" until a caller assigns another value, while the other strings start as
        /// null and the flags as false.
        /// </summary>
        public static string AuthenticationMode { get; set; } = 

            "conf";
        public static string AuthenticationType { get; set; }

        public static bool DryRun { get; set; }
        public static bool DisableLocalChanges { get; set; }
        public static bool DisableStats { get; set; }
        public static bool EvaluationMode { get; set; }
        public static bool IsVerbose { get; set; }
        public static string Command { get; set; }

        public static string ProjectType { get; set; }
        public static string SourceFileType { get; set; }
        public static string TestFrameworkIdentifier { get; set; }
        public static string MatcherName { get; set; }
        public static string TestResultFileFormat { get; set; }
        public static string RemoteScope { get; set; }

        public static SyncAction SyncAction { get; set; }

        /// <summary>
        /// This is a public field created once, so every caller adds to the same dictionary.
        /// Calling Add with an existing key throws.
        /// </summary>
        public static Dictionary<string, double> OperationMetrics = new Dictionary<string, double>();

        /// <summary>
        /// Null means no duration has been recorded.
        /// </summary>
        public static TimeSpan? OperationDuration { get; set; }
    }
}
