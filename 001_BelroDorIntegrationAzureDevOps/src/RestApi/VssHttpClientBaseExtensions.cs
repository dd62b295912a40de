/*
 * Helpers around VssHttpClientBase. One pair reaches its non-public GetResourceLocationAsync by
 * reflection to resolve an API location ID. Another finds a VssServiceResponseException inside an
 * exception, including one nested in AggregateException, as blocking on Result throws.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public static class VssHttpClientBaseExtensions
    {
        public static readonly Guid CreateTestRunLocationId = new Guid("cadb3810-d47d-4a3c-a234-fe5f3be50138");
        public static readonly Guid GetWorkItemLocationId = new Guid("72c7ddf8-2cdc-4f60-90cd-ab71c14a399b");

        public static Task<ApiResourceLocation> GetResourceLocationAsync(this VssHttpClientBase vssHttpClientBase, Guid locationId)
        {
            try
            {
                // The overload is matched exactly on (Guid, object, CancellationToken). If none
                // exists, or the lookup or the invoke throws, null is returned instead of a task.
                var methodInfo = vssHttpClientBase.GetType().GetMethod("GetResourceLocationAsync", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Guid), typeof(object), typeof(System.Threading.CancellationToken) }, null);

                if(methodInfo == null)
                    return null;

                // null and a default token fill the second and third parameters.
                var invoke = methodInfo.Invoke(vssHttpClientBase, new object[] { locationId, null, default(System.Threading.CancellationToken) });
                return (Task<ApiResourceLocation>)invoke;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static ApiResourceLocation GetResourceLocation(this VssHttpClientBase vssHttpClientBase, Guid locationId)
        {
            var value = GetResourceLocationAsync(vssHttpClientBase, locationId);
            // A null task gives null. Errors raised while the task runs are not caught here and
            // surface from Result.
            return value?.Result;
        }

        public static VssServiceResponseException AsVssServiceResponseException(this Exception exception)
        {
            if (exception is VssServiceResponseException vssServiceException)
                return vssServiceException;

            if (exception is AggregateException aggregateException)
            {
                // Searches depth-first through the inner exceptions, recursing into nested
                // AggregateExceptions, and returns the first match. It returns null when nothing
                // matches or the exception is null.
                foreach (var innerException in aggregateException.InnerExceptions)
                {
                    var result = AsVssServiceResponseException(innerException);
                    if (result != null)
                        return result;
                }
            }

            return null;
        }
    }
}
