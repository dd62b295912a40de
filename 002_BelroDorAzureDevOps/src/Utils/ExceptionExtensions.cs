/*
 * Exception helpers. One strips wrapping layers to reach the underlying cause. The other decides
 * whether an exception is of a known kind: the tool's own, configuration, timeout, cancellation,
 * HTTP, GSSAPI network or Team Foundation and VSS errors.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.Utils
{
    public static class ExceptionExtensions
    {
        public static Exception FlattenAggregateException(this Exception exception)
        {
            // Only an aggregate holding exactly one exception after flattening is unwrapped; one
            // with two causes is returned as is, while a wrapper yields its InnerException.
            if (exception is AggregateException aggregateException && aggregateException.Flatten().InnerExceptions is var innerExceptions
                                                                   && innerExceptions.Count == 1)
            {
                return innerExceptions[0];
            }

            if (exception is BelroDorWrapperException wrapperException)
            {
                return wrapperException.InnerException;
            }

            return exception;
        }

        public static bool IsNormalError(this Exception exception)
        {
            if (exception is AggregateException e)
            {
                // An aggregate counts only if every inner exception does; an empty one yields true
                // from All.
                return e.InnerExceptions.All(IsNormalError);
            }

            return exception is BelroDorException or BelroDorConfigurationException or TimeoutException or TaskCanceledException or OperationCanceledException
                   or HttpRequestException || exception is Win32Exception w32Exception && w32Exception.Message.Contains("GSSAPI") //not a special error type, it's a network error while retrieving TFS work item
                   || IsException(exception, "TeamFoundationServerException") || IsException(exception, "VssException");
        }

        /// <summary>
        /// Compares simple type names up the base-type chain, so subclasses match and the namespace
        /// is ignored; null gives false.
        /// </summary>
        private static bool IsException(Exception exception, string exceptionTypeName)
        {
            if (exception == null)
            {
                return false;
            }

            for (var exceptionType = exception.GetType(); exceptionType != null; exceptionType = exceptionType.BaseType)
            {
                if (exceptionType.Name == exceptionTypeName)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
