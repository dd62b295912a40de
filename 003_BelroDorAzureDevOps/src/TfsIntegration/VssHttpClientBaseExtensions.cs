/*
 * Extends the Azure DevOps VssHttpClientBase. It looks up API resource locations by reaching the
 * client's non-public GetResourceLocationAsync through reflection, and it digs a service response
 * exception out of possibly nested aggregate exceptions. Three fixed location ids are exposed for
 * callers to pass in.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public static class VssHttpClientBaseExtensions
    {
        public static readonly Guid CreateTestRunLocationId = new Guid("cadb3810-d47d-4a3c-a234-fe5f3be50138");

        public static readonly Guid AddTestResultsToTestRunLocationId = new Guid("4637d869-3a76-4468-8057-0bb02aa385cf");

        public static readonly Guid GetWorkItemLocationId = new Guid("72c7ddf8-2cdc-4f60-90cd-ab71c14a399b");

        public static Task<ApiResourceLocation> GetResourceLocationAsync(this VssHttpClientBase vssHttpClientBase, Guid locationId)
        {
            try
            {
                // Matches only the overload taking Guid, object and CancellationToken; if no such
                // method exists, the result is null rather than an exception.
                var methodInfo = vssHttpClientBase.GetType().GetMethod("GetResourceLocationAsync", BindingFlags.Instance | BindingFlags.NonPublic, @binder: null, new[] { typeof(Guid), typeof(object), typeof(CancellationToken) }, null);
                if (methodInfo == null)
                {
                    return null;
                }
                // The object argument is passed as null, and the token never cancels.
                var resourceLocationResult = methodInfo.Invoke(vssHttpClientBase, new object[] { locationId, null, new CancellationToken() });
                return (Task<ApiResourceLocation>)resourceLocationResult;
            }
            catch (Exception)
            {
                // Any reflection failure also yields null, so callers must handle a null Task.
                return null;
            }
        }

        public static ApiResourceLocation GetResourceLocation(this VssHttpClientBase vssHttpClientBase, Guid locationId)
        {
            // Blocks on the task, and ?. turns a null task into a null location; a faulted task
            // throws AggregateException, which AsVssServiceResponseException can unwrap.
            return vssHttpClientBase.GetResourceLocationAsync(locationId)?.Result;
        }

        /// <summary>
        /// Searches depth-first through nested AggregateExceptions and returns the first match, or
        /// null; InnerException chains of other exception types are not followed.
        /// </summary>
        public static VssServiceResponseException AsVssServiceResponseException(this Exception exception)
        {
            if (exception is VssServiceResponseException vssServiceResponseException)
            {
                return vssServiceResponseException;
            }
            if (exception is AggregateException aggregateException)
            {
                foreach (var innerException in aggregateException.InnerExceptions)
                {
                    var vssServiceResponseExceptionInner = innerException.AsVssServiceResponseException();
                    if (vssServiceResponseExceptionInner != null)
                    {
                        return vssServiceResponseExceptionInner;
                    }
                }
            }
            return null;
        }
    }
}
