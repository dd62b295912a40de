/*
 * Wraps the work item tracking REST client in blocking calls. They cover relation types, reading,
 * querying, creating and updating work items, revision and update history, and file attachment
 * upload. Each method waits on the async task's Result.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class TfsWorkItemTrackingHttpClient : IWorkItemTrackingHttpClient
    {
        /// <summary>
        /// Set once by the constructor and never replaced.
        /// </summary>
        readonly WorkItemTrackingHttpClient _workItemTrackingHttpClient;

        /// <summary>
        /// Gets the typed client from the connection and stores it through the other constructor.
        /// </summary>
        public TfsWorkItemTrackingHttpClient(VssConnection vssConnection) : this(
            vssConnection.GetClient<WorkItemTrackingHttpClient>())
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

        public WorkItemQueryResult QueryByWiql(Wiql wiql, string teamProjectName)
        {
            return _workItemTrackingHttpClient.QueryByWiqlAsync(wiql, teamProjectName).Result;
        }

        /// <summary>
        /// Fields and links for the new item come from the JSON patch document, and the type name
        /// picks the work item type within the project.
        /// </summary>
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
            // The native call takes top and skip before expand, so the order differs from this
            // method's parameters. Top caps how many revisions come back and skip sets how many to
            // pass over.
            return _workItemTrackingHttpClient.GetRevisionsAsync(workItemId, top, skip, expand).Result;
        }

        public List<WorkItemUpdate> GetUpdates(int workItemId, int top, int skip)
        {
            return _workItemTrackingHttpClient.GetUpdatesAsync(workItemId, top, skip).Result;
        }

        public AttachmentReference CreateAttachment(
            string fileName, 
            string projectName, 
            string areaPath = null)
        {
            // FileMode.Open throws if the file does not exist, and the file is opened for reading
            // only.
            using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read))
            {
                // Result blocks inside the using block, so the file stays open until the upload
                // finishes and is closed afterward. Only the file name part of the path is sent as
                // the attachment name, and areaPath defaults to null.
                return _workItemTrackingHttpClient.CreateAttachmentAsync(
                    stream: fileStream,
                    fileName: Path.GetFileName(fileName),
                    project: projectName,
                    areaPath: areaPath).Result;
            }
        }
    }
}
