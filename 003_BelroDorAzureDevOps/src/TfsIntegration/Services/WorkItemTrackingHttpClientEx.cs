/*
 * Lets callers use richer work item identifiers with any work item client. Each extension checks
 * whether the client implements IWorkItemTrackingHttpClientEx. If it does, the call goes to the Ex
 * method with the full identifier. Otherwise the identifier is turned into a numeric id and passed
 * to the standard numeric-id API. The abstract base class makes the numeric-id methods throw, so
 * the Ex path is the only one that works on clients built on it.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public static class WorkItemTrackingHttpClientExExtensions
    {
        /// <summary>
        /// The type check runs first, so Ex clients never reach the numeric fallback;
        /// GetExistingNumericId is only used for plain clients.
        /// </summary>
        public static WorkItem UpdateWorkItemEx(this IWorkItemTrackingHttpClient workItemTrackingHttpClient, JsonPatchDocument patchDocument, TestCaseIdentifier id, WorkItem workItem)
        {
            if (workItemTrackingHttpClient is IWorkItemTrackingHttpClientEx exClient)
                return exClient.UpdateWorkItemEx(patchDocument, id, workItem);
            return workItemTrackingHttpClient.UpdateWorkItem(patchDocument, id.GetExistingNumericId());
        }

        public static WorkItem GetWorkItemEx(this IWorkItemTrackingHttpClient workItemTrackingHttpClient, WorkItemIdentifier workItemId, WorkItemExpand expand)
        {
            if (workItemTrackingHttpClient is IWorkItemTrackingHttpClientEx exClient)
                return exClient.GetWorkItemEx(workItemId, expand);
            return workItemTrackingHttpClient.GetWorkItem(workItemId.GetExistingNumericId(), expand);
        }

        public static List<WorkItemUpdate> GetUpdatesEx(this IWorkItemTrackingHttpClient workItemTrackingHttpClient, TestCaseIdentifier workItemId, int count, int skip)
        {
            if (workItemTrackingHttpClient is IWorkItemTrackingHttpClientEx exClient)
                return exClient.GetUpdatesEx(workItemId, count, skip);
            return workItemTrackingHttpClient.GetUpdates(workItemId.GetExistingNumericId(), count, skip);
        }
    }

    /// <summary>
    /// Makes the numeric-id members of a client built on this base throw NotSupportedException,
    /// pointing callers to the matching Ex method.
    /// </summary>
    public abstract class WorkItemTrackingHttpClientExBase
    {
        public WorkItem UpdateWorkItem(JsonPatchDocument patchDocument, int id)
        {
            throw new NotSupportedException("Use UpdateWorkItemEx instead.");
        }

        public WorkItem GetWorkItem(int workItemId, WorkItemExpand expand)
        {
            throw new NotSupportedException("Use GetWorkItemEx instead.");
        }
        
        public List<WorkItemUpdate> GetUpdates(int workItemId, int top, int skip)
        {
            throw new NotSupportedException("Use GetUpdatesEx instead.");
        }
    }
}
