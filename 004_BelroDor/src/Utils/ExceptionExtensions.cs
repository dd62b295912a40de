using System;
using System.Linq;
using System.Text;
using BelroDor.Configuration;
using BelroDor.Tracing;

namespace BelroDor.Utils
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Returns the inner exception of an 'AggregateException' if the exception doesn't contain more than one original exception,
        /// or the inner exception of a 'BelroDorWrapperException'. Otherwise, the method returns the exception unchanged.
        /// </summary>
        public static Exception FlattenAggregateException(this Exception exception)
        {
            // Only a single inner exception is unwrapped. An aggregate holding several is returned
            // unchanged.
            if (exception is AggregateException ae)
            {
                var innerExceptions = ae.Flatten().InnerExceptions;
                if (innerExceptions.Count == 1)
                    return innerExceptions[0];
            }

            if (exception is BelroDorWrapperException cae)
                return cae.InnerException;

            return exception;
        }

        /// <summary>
        /// Returns true for exceptions that doesn't represent a bug in BelroDor and no stack trace is needed for their
        /// analysis.
        /// </summary>
        public static bool IsNormalError(this Exception exception)
        {
            // An aggregate counts as normal only if every direct inner exception does. An empty
            // aggregate therefore counts as normal.
            if (exception is AggregateException ae)
                return ae.InnerExceptions.All(IsNormalError);

            return exception is BelroDorException ||
                   exception is BelroDorConfigurationException ||
                   exception is TimeoutException ||
                   exception is System.Threading.Tasks.TaskCanceledException ||
                   exception is OperationCanceledException ||
                   exception is System.Net.Http.HttpRequestException ||
                   exception is System.ComponentModel.Win32Exception ||
                   IsException(exception, "TeamFoundationServerException") ||
                   IsException(exception, "VssException");
        }

        private static bool IsException(Exception exception, string exceptionTypeName)
        {
            if (exception == null)
                return false;

            var type = exception.GetType();
            while (type != null)
            {
                if (type.Name == exceptionTypeName)
                    return true;
                type = type.BaseType;
            }
            return false;
        }

        /// <summary>
        /// Zero-padded to four digits, e.g. code 12 gives "E0012".
        /// </summary>
        public static string GetDirectErrorId(this ErrorCode errorCode, bool letterPrefix = true)
        {
            return (letterPrefix ? "E" : "") + $"{(int) errorCode:D4}";
        }

        public static string GetDirectErrorId(this IExceptionWithErrorCode exception, bool letterPrefix = true)
        {
            return GetDirectErrorId(exception.ErrorCode, letterPrefix);
        }

        /// <summary>
        /// Returns the error ID of the exception, returning a combination of IDs if multiple exceptions are chained. If no
        /// exception in the chain reports an error ID, the ID of 'Unwrapped' is returned.
        /// </summary>
        /// <param name="exception">The exception to obtain error ID for.</param>
        /// <param name="nullForUnknown">When set to 'true', the returned value is <c>null</c> if the exception does not
        /// report an error ID.</param>
        public static string GetErrorId(this Exception exception, bool nullForUnknown = false)
        {
            var result = new StringBuilder();
            var current = exception;

            // Drop informative AggregateException wrapper if there is a single inner exception only - i.e. during canceled async call Task/Result.
            current = FlattenAggregateException(current);

            // Walks the whole inner chain and joins every coded exception, e.g. codes 5 then 12
            // give "E0005-0012". Only the first ID carries the "E" prefix.
            while (current != null)
            {
                if (current is IExceptionWithErrorCode srcException)
                {
                    if (result.Length > 0)
                    {
                        // Don't add 'E' prefix repeatedly in case of multiple exceptions.
                        result.Append("-");
                        result.Append(GetDirectErrorId(srcException, false));
                    }
                    else
                        result.Append(GetDirectErrorId(srcException, true));
                }

                current = current.InnerException;
            }

            if (result.Length == 0)
            {
                if (nullForUnknown)
                    return null;

                // No exception with error code found.
                result.Append(new BelroDorException(ErrorCode.Unwrapped).GetDirectErrorId());
            }

            return result.ToString();
        }

        public static string GetDirectWarningId(this WarningCode warningCode, bool letterPrefix = true)
        {
            return (letterPrefix ? "W" : "") + $"{(int)warningCode:D4}";
        }

        public static string GetWarningId(this TraceWarningItem warningItem, bool nullForUnknown = true)
        {
            // If the warning code was not explicitly set, this returns null only when
            // nullForUnknown is true. Otherwise the default code's ID is returned.
            if (!warningItem.HasSpecifiedWarningCode && nullForUnknown)
                return null;

            return GetDirectWarningId(warningItem.WarningCode);
        }

        public static string GetMessageWithId(this TraceWarningItem warningItem)
        {
            var warningId = warningItem.GetWarningId();
            if (warningId == null)
                return warningItem.Message;

            return warningId + ": " + warningItem.Message;
        }

        /// <summary>
        /// Joins the messages of the whole inner-exception chain with " -&gt; ", from outermost to
        /// innermost.
        /// </summary>
        public static string GetMessageDeep(this Exception exception)
        {
            var result = new StringBuilder(exception.Message);

            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
                result.Append(" -> ");
                result.Append(exception.Message);
            }

            return result.ToString();
        }
    }
}
