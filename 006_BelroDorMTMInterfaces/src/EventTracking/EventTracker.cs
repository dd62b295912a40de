/*
 * Reports usage events and anonymized errors to GoogleAnalyticsApi as a category, action, label
 * and optional integer value. The public Track methods fix the category and action and build
 * labels from booleans or enum names. They then go through TrackEvent or TrackException, which
 * both check one static flag that Disable clears for the whole process. TrackError flattens
 * aggregate exceptions, uses IsNormalError to set the fatal flag, and sends exception type names,
 * a stack trace hash and a shortened stack trace.
 */
namespace BelroDor.MTM.Interfaces.EventTracking
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Licensing;

    public class EventTracker
    {
        /// <summary>
        /// Shared by all callers in the process; only Disable writes it, and nothing in this class
        /// sets it back to true.
        /// </summary>
        private static bool isEnabled = true;
        /// <summary>
        /// Singleline lets the match run from the first whitespace plus "at", "bei" or "em" before
        /// a BelroDor frame to the end of the trace, so frames before it are dropped.
        /// </summary>
        private static readonly Regex ownStackRe = new Regex(@"\s(at|bei|em) BelroDor\..*", RegexOptions.Singleline);
        /// <summary>
        /// Captures the trailing "Type.Method(" of a BelroDor.MTM or BelroDor.TFS frame so the
        /// namespace can be cut away.
        /// </summary>
        private static readonly Regex ownMethodRe = new Regex(@"\sBelroDor\.(MTM|TFS)\.([\w\.]+)\.(?<methodSpec>\w+\.+\w+\()");
        private static readonly Regex pathRe = new Regex(@"\s[A-Z]\:[\w\\\.]+\\(?<fileName>\w+\.cs)");
        private static readonly Regex stringRe = new Regex(@"\bString\b");
        private static readonly Regex belroDorExceptionRe = new Regex(@"\bBelroDorException\b");

        private static void TrackEvent(string category, string action, string label, int? value = null)
        {
            if (isEnabled)
                GoogleAnalyticsApi.TrackEvent(category, action, label, value);
        }

        private static void TrackException(string exceptionDetail, bool isFatal)
        {
            if (isEnabled)
                GoogleAnalyticsApi.TrackException(exceptionDetail, isFatal);
        }

        private static string GetLabel(Dictionary<string, bool> flags)
        {
            // Keeps only true flags and joins their keys with commas: buildServerMode true,
            // backSync false, setAutomation true gives ",buildServerMode,setAutomation", trimmed
            // to "buildServerMode,setAutomation"; all false gives an empty label.
            return flags.Where(f => f.Value).Aggregate("", (data, next) => $"{data},{next.Key}").Trim(',');
        }

        public static void TrackSyncStart(bool buildServerMode, bool backSync, bool setAutomation)
        {
            string category = "sync";
            string action = "start";
            string label = GetLabel(new Dictionary<string, bool>
            {
                { "buildServerMode", buildServerMode },
                { "backSync", backSync },
                { "setAutomation", setAutomation }
            });
            TrackEvent(category, action, label);
        }

        public static void TrackTfsAuthentication(bool vsts, bool interactive, bool success)
        {
            string category = "tfs";
            string action = "auth";
            string label = GetLabel(new Dictionary<string, bool>
            {
                { "vsts", vsts },
                { "interactive", interactive }
            });
            // The outcome travels as the event value, 1 or 0, while the label holds only the
            // flags.
            TrackEvent(category, action, label, success ? 1 : 0);
        }

        public static void TrackProjectLoad(string projectType, int featureFileCount)
        {
            TrackEvent("sync", "prj", projectType, featureFileCount);
        }

        public static void TrackSync(int scenarioDefinitionCount, int scenarioCount)
        {
            TrackEvent("sync", "scen", "", scenarioDefinitionCount);
            TrackEvent("sync", "pickl", "", scenarioCount);
        }

        public static void TrackLimitHit(LicenseType licenseType, int scenarioDefinitionCount)
        {
            TrackEvent("lic", "pickles-limit", licenseType.ToString(), scenarioDefinitionCount);
        }

        public static void TrackBackSyncLimit(LicenseType licenseType)
        {
            TrackEvent("lic", "backsync-limit", licenseType.ToString());
        }

        public static void TrackError(Exception exception)
        {
            Exception ex = ConsoleUtils.FlattenAggregateException(exception);
            bool isNormal = IsNormalError(ex);

            // The flattened exception supplies the type names and the fatal flag, but the stack
            // trace is taken from the exception as passed in.
            TrackException(GetAnonymMessage(ex, exception.StackTrace), !isNormal);
        }

        public static bool IsNormalError(Exception exception)
        {
            if (exception is AggregateException aggrEx)
            {
                // Recursive: an aggregate is normal only if all inner exceptions are, and one with
                // no inner exceptions counts as normal because All is true on an empty sequence.
                return aggrEx.InnerExceptions.All(IsNormalError);
            }

            return exception is BelroDorException
                   || exception is Microsoft.TeamFoundation.TeamFoundationServerException
                   || exception is Microsoft.VisualStudio.Services.Common.VssException
                   || exception is TimeoutException
                   || exception is TaskCanceledException
                   || exception is HttpRequestException;
        }

        private static string GetAnonymMessage(Exception exception, string exceptionStackTrace)
        {
            StringBuilder sb = new StringBuilder();
            // The type chain is joined with '-', outermost first, e.g.
            // "BelroDorException-IOException".
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append('-');
                sb.Append(ex.GetType().Name);
            }

            sb.Append(':');
            sb.Append(exceptionStackTrace.GetHashCode());
            sb.Append(':');
            var match = ownStackRe.Match(exceptionStackTrace);
            if (match.Success)
            {
                sb.Append(match.Value.Trim());
            }
            else
            {
                sb.Append(exceptionStackTrace.Trim());
            }

            string result = sb.ToString();
            result = ownMethodRe.Replace(result, me => " " + me.Groups["methodSpec"].Value);
            result = pathRe.Replace(result, me => " " + me.Groups["fileName"].Value);
            // Whole words only, also inside the type chain: "String" becomes "s" and
            // "BelroDorException" becomes "EX", while "StringBuilder" is left alone.
            result = stringRe.Replace(result, "s");
            result = belroDorExceptionRe.Replace(result, "EX");
            // Collapses runs of whitespace, such as a line break plus the indentation before the
            // next frame, into one space.
            result = Regex.Replace(result, @"\s\s+", " ");
            return result;
        }

        public static void Disable()
        {
            isEnabled = false;
        }
    }
}
