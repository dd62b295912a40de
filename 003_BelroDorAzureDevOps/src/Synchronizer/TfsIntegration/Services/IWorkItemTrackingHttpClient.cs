/*
 * Wrapper over work item calls: relation types, single items and revisions with an expand option,
 * WIQL queries per team project, and create or update through a JSON Patch document.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public interface IWorkItemTrackingHttpClient
    {
        List<WorkItemRelationType> GetRelationTypes();
        WorkItem GetWorkItem(int workItemId, WorkItemExpand expand);
        WorkItemQueryResult QueryByWiql(Wiql wiql, string teamProjectName);
        WorkItem CreateWorkItem(JsonPatchDocument patchDocument, string teamProject, string workItemType);
        WorkItem UpdateWorkItem(JsonPatchDocument patchDocument, int id);
        /// <summary>
        /// top and skip page through revisions; e.g. top 200 with skip 200 asks for the second page
        /// of 200.
        /// </summary>
        List<WorkItem> GetRevisions(int workItemId, WorkItemExpand expand, int top, int skip);
    }
}
