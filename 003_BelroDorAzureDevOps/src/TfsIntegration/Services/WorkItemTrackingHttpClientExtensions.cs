/*
 * Unwraps an IWorkItemTrackingHttpClient into the library's WorkItemTrackingHttpClient when it is
 * a TfsWorkItemTrackingHttpClient; any other implementation throws InvalidOperationException.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public static class WorkItemTrackingHttpClientExtensions
    {
        public static WorkItemTrackingHttpClient AsNative(this IWorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            if (workItemTrackingHttpClient is TfsWorkItemTrackingHttpClient client)
            {
                return client.AsNative();
            }

            throw new System.InvalidOperationException("Real Azure DevOps connection required");
        }
    }
}
