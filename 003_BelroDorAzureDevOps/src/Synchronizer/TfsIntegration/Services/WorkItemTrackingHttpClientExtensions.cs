/*
 * Unwraps an IWorkItemTrackingHttpClient to the SDK's WorkItemTrackingHttpClient for direct SDK
 * calls. The instance must be a TfsWorkItemTrackingHttpClient; any other implementation makes the
 * call throw InvalidOperationException.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public static class WorkItemTrackingHttpClientExtensions
    {
        public static WorkItemTrackingHttpClient AsNative(this IWorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            if (workItemTrackingHttpClient is TfsWorkItemTrackingHttpClient tfsWorkItemTrackingHttpClient)
            {
                return tfsWorkItemTrackingHttpClient.AsNative();
            }
            else
            {
                throw new InvalidOperationException("Real Azure DevOps connection required");
            }
        }
    }
}
