/*
 * Adds three work item calls to the IWorkItemTrackingHttpClient contract, each keyed by one of the
 * program's identifier types rather than a plain number. All three return their results directly
 * rather than as tasks. The #nullable disable directive leaves the reference types in these
 * signatures unannotated.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models.Wiql;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.AzureDevOps.Synchronization;

#nullable disable
namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    /// <summary>
    /// Work item client extended with calls keyed by BelroDor identifiers.
    /// </summary>
    public interface IWorkItemTrackingHttpClientEx : IWorkItemTrackingHttpClient
    {
        /// <summary>
        /// Takes a patch document, a TestCaseIdentifier and an existing WorkItem together.
        /// </summary>
        WorkItem UpdateWorkItemEx(
            JsonPatchDocument patchDocument,
            TestCaseIdentifier id,
            WorkItem workItem);

        /// <summary>
        /// WorkItemExpand selects what the returned item includes.
        /// </summary>
        WorkItem GetWorkItemEx(
            WorkItemIdentifier workItemId,
            WorkItemExpand expand);

        /// <summary>
        /// Takes count and skip integers alongside the identifier.
        /// </summary>
        List<WorkItemUpdate> GetUpdatesEx(
            TestCaseIdentifier workItemId,
            int count,
            int skip);
    }
}
