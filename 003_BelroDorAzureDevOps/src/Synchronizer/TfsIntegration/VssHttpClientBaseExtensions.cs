/*
 * Reaches a client's non-public GetResourceLocationAsync through reflection and keeps location id
 * constants for lookups. Any failure to find or invoke the method yields null, and
 * GetResourceLocation blocks on the returned task.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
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
                // Matches only the overload taking a Guid, an object and a CancellationToken; null
                // and a default token are passed for the last two.
                var method = vssHttpClientBase.GetType().GetMethod("GetResourceLocationAsync", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Guid), typeof(object), typeof(CancellationToken) }, null);
                if (method == null)
                    return null;
                return (Task<ApiResourceLocation>)method.Invoke(vssHttpClientBase, new object[] { locationId, null, default(CancellationToken) });
            }
            catch (Exception)
            {
                // Only errors raised while finding or invoking the method are caught here; a task
                // that faults later is not.
                return null;
            }
        }

        public static ApiResourceLocation GetResourceLocation(this VssHttpClientBase vssHttpClientBase, Guid locationId)
        {
            // Blocks until the task finishes. A null task gives null, while a faulted task throws
            // from Result.
            return GetResourceLocationAsync(vssHttpClientBase, locationId)?.Result;
        }
    }
}
