/*
 * Implements IWorkItemTrackingHttpClient so that work item creation, update, reads, history,
 * relation types, WIQL queries, revisions and attachments can be routed here, where each member
 * throws NotSupportedException with the same message. The sibling clients throw
 * NotImplementedException instead, so a catch block for one of these exception types will not
 * catch the other.
 */
namespace BelroDor.Integration.Jira.LegacyHttpClients
{
    using System;
    using System.Collections.Generic;
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
    using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
    using BelroDor.AzureDevOps.TfsIntegration.Services;

    public class JiraWorkItemTrackingHttpClient : IWorkItemTrackingHttpClient
    {
        public WorkItem CreateWorkItem(JsonPatchDocument patchDocument, string teamProject, string workItemType) => throw new NotSupportedException("This method is not supported in Jira");

        public WorkItem UpdateWorkItem(JsonPatchDocument patchDocument, int id) => throw new NotSupportedException("This method is not supported in Jira");

        public WorkItem GetWorkItem(int workItemId, WorkItemExpand expand) => throw new NotSupportedException("This method is not supported in Jira");

        /// <summary>
        /// The paging arguments top and skip are not validated, so any values, including zero or
        /// negative ones, reach the throw.
        /// </summary>
        public List<WorkItemUpdate> GetUpdates(int workItemId, int top, int skip) => throw new NotSupportedException("This method is not supported in Jira");

        public List<WorkItemRelationType> GetRelationTypes() => throw new NotSupportedException("This method is not supported in Jira");

        public WorkItemQueryResult QueryByWiql(Wiql wiql, string teamProjectName) => throw new NotSupportedException("This method is not supported in Jira");

        public List<WorkItem> GetRevisions(int workItemId, WorkItemExpand expand, int top, int skip) => throw new NotSupportedException("This method is not supported in Jira");

        /// <summary>
        /// areaPath defaults to null and, like every other argument, is ignored.
        /// </summary>
        public AttachmentReference CreateAttachment(string fileName, string projectName, string areaPath = null) => throw new NotSupportedException("This method is not supported in Jira");
    }
}
