/*
 * Forwards work-item operations through IWorkItemTrackingHttpClient to the SDK
 * WorkItemTrackingHttpClient, blocking on each async call with .Result. Creates and updates take a
 * JsonPatchDocument of field and relation operations. Reads take a WorkItemExpand that controls
 * how much of each item, such as its relations, comes back. AsNative returns the wrapped client
 * for calls outside the interface.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    /// <summary>
    /// A specialized version of the WorkItemTrackingHttpClient that can be abstracted with mocked entities for testing.
    /// </summary>
    public class TfsWorkItemTrackingHttpClient : IWorkItemTrackingHttpClient
    {
        private readonly WorkItemTrackingHttpClient _workItemTrackingHttpClient;


        public TfsWorkItemTrackingHttpClient(VssConnection vssConnection)
            : this (vssConnection.GetClient<WorkItemTrackingHttpClient>())
        {
        }

        public WorkItemTrackingHttpClient AsNative()
        {
            return _workItemTrackingHttpClient;
        }

        public TfsWorkItemTrackingHttpClient(WorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            _workItemTrackingHttpClient = workItemTrackingHttpClient;
        }

        public List<WorkItemRelationType> GetRelationTypes()
        {
            return _workItemTrackingHttpClient.GetRelationTypesAsync().Result;
        }

        public WorkItem GetWorkItem(int workItemId, WorkItemExpand expand)
        {
            return _workItemTrackingHttpClient.GetWorkItemAsync(workItemId, expand: expand).Result;
        }

        /// <summary>
        /// The query is scoped to teamProjectName and returns work-item references rather than full
        /// items; reading their fields needs a separate GetWorkItem call.
        /// </summary>
        public WorkItemQueryResult QueryByWiql(Wiql wiql, string teamProjectName)
        {
            return _workItemTrackingHttpClient.QueryByWiqlAsync(wiql, teamProjectName).Result;
        }

        public WorkItem CreateWorkItem(JsonPatchDocument patchDocument, string teamProject, string workItemType)
        {
            return _workItemTrackingHttpClient.CreateWorkItemAsync(patchDocument, teamProject, workItemType).Result;
        }

        public WorkItem UpdateWorkItem(JsonPatchDocument patchDocument, int id)
        {
            return _workItemTrackingHttpClient.UpdateWorkItemAsync(patchDocument, id).Result;
        }

        /// <summary>
        /// The interface orders the arguments as expand, top, skip, while the SDK call takes top
        /// and skip first. For example, top 50 with skip 100 returns at most 50 revisions, starting
        /// after the first 100.
        /// </summary>
        public List<WorkItem> GetRevisions(int workItemId, WorkItemExpand expand, int top, int skip)
        {
            return _workItemTrackingHttpClient.GetRevisionsAsync(workItemId, top, skip, expand: expand).Result;
        }
    }
}
