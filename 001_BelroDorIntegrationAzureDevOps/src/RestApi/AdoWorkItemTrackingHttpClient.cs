/*
 * Wraps the Azure DevOps work item tracking REST client behind IWorkItemTrackingHttpClient with
 * synchronous methods. Each method forwards its arguments to the matching async call and blocks on
 * Result. A failed call therefore throws an AggregateException, which
 * AsVssServiceResponseException can unwrap. AsNative hands out the wrapped client for calls the
 * interface lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.IO;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public class AdoWorkItemTrackingHttpClient : IWorkItemTrackingHttpClient
    {
        private readonly WorkItemTrackingHttpClient _workItemTrackingHttpClient;

        /// <summary>
        /// Takes the client from the connection's GetClient and hands it to the constructor that
        /// accepts an existing client.
        /// </summary>
        public AdoWorkItemTrackingHttpClient(VssConnection vssConnection)
            : this(vssConnection.GetClient<WorkItemTrackingHttpClient>())
        {
        }

        /// <summary>
        /// The AsNative extension on IWorkItemTrackingHttpClient uses this, and it throws for any
        /// other implementation.
        /// </summary>
        public WorkItemTrackingHttpClient AsNative() => _workItemTrackingHttpClient;

        public AdoWorkItemTrackingHttpClient(WorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            _workItemTrackingHttpClient = workItemTrackingHttpClient;
        }

        public List<WorkItemRelationType> GetRelationTypes()
        {
            return _workItemTrackingHttpClient.GetRelationTypesAsync().Result;
        }

        public WorkItem GetWorkItem(int workItemId, WorkItemExpand expand)
        {
            // expand picks which parts of the work item, such as relations or fields, the service
            // returns.
            return _workItemTrackingHttpClient.GetWorkItemAsync(workItemId, expand: expand).Result;
        }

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

        public List<WorkItem> GetRevisions(int workItemId, WorkItemExpand expand, int top, int skip)
        {
            // The wrapper takes expand before top and skip, but the REST client takes it last, so
            // the order is switched here.
            return _workItemTrackingHttpClient.GetRevisionsAsync(workItemId, top, skip, expand).Result;
        }

        public List<WorkItemUpdate> GetUpdates(int workItemId, int top, int skip)
        {
            // top limits how many updates come back, and skip sets how many are passed over first.
            return _workItemTrackingHttpClient.GetUpdatesAsync(workItemId, top, skip).Result;
        }

        /// <summary>
        /// The file's name, without its folder, is passed on, so the uploaded attachment is given
        /// this name by this call.
        /// </summary>
        public AttachmentReference CreateAttachment(Stream uploadStream, string fileName, string teamProject, string areaPath = null)
        {
            return _workItemTrackingHttpClient.CreateAttachmentAsync(uploadStream, teamProject, fileName: System.IO.Path.GetFileName(fileName), areaPath: areaPath).Result;
        }

        public List<WorkItemField2> GetWorkItemFields(string teamProject)
        {
            // Requests the project's field definitions with the ExtensionFields expand option.
            return _workItemTrackingHttpClient.GetWorkItemFieldsAsync(teamProject, GetFieldsExpand.ExtensionFields).Result;
        }

        public QueryHierarchyItem GetQuery(string teamProject, string queryPath, QueryExpand expand)
        {
            // expand chooses which extra details, such as the WIQL or its clauses, the service
            // includes with the item.
            return _workItemTrackingHttpClient.GetQueryAsync(teamProject, queryPath, expand).Result;
        }

        public QueryHierarchyItem CreateQuery(QueryHierarchyItem query, string teamProject, string folderPath)
        {
            // folderPath is the parent folder that the new query is created under.
            return _workItemTrackingHttpClient.CreateQueryAsync(query, teamProject, folderPath).Result;
        }

        public QueryHierarchyItem UpdateQuery(QueryHierarchyItem query, string teamProject, string queryPath)
        {
            // queryPath names the existing query that is updated with the given item.
            return _workItemTrackingHttpClient.UpdateQueryAsync(query, teamProject, queryPath).Result;
        }

        public List<QueryHierarchyItem> GetQueries(string teamProject, QueryExpand expand, int? depth)
        {
            // depth limits how many folder levels below the roots are returned; null leaves that
            // to the service.
            return _workItemTrackingHttpClient.GetQueriesAsync(teamProject, expand, depth).Result;
        }

        public WorkItemQueryResult QueryById(string teamProject, Guid id, bool? timePrecision = null, int? top = null)
        {
            // Runs a stored query by its GUID. top caps the number of results, and timePrecision
            // asks for time precision in date comparisons.
            return _workItemTrackingHttpClient.QueryByIdAsync(teamProject, id, timePrecision, top).Result;
        }
    }
}
