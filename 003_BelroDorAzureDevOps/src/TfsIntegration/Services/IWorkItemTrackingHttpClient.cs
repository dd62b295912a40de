using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    /// <summary>
    /// WorkItemTrackingHttpClient interface
    /// </summary>
    public interface IWorkItemTrackingHttpClient
    {
        /// <summary>
        /// Gets the work item relation types.
        /// </summary>
        /// <returns>List of <see cref="WorkItemRelationType"/></returns>
        List<WorkItemRelationType> GetRelationTypes();

        /// <summary>
        /// Returns a single work item.
        /// </summary>
        /// <param name="workItemId">The work item ID.</param>
        /// <param name="expand"><see cref="WorkItemExpand"/></param>
        /// <returns><see cref="WorkItem"/></returns>
        WorkItem GetWorkItem(int workItemId, WorkItemExpand expand);

        /// <summary>
        /// Gets the work items defined by the query.
        /// </summary>
        /// <param name="wiql"><see cref="Wiql"/></param>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <returns><see cref="WorkItemQueryResult"/></returns>
        WorkItemQueryResult QueryByWiql(Wiql wiql, string teamProjectName);

        /// <summary>
        /// Creates a single work item.
        /// </summary>
        /// <param name="patchDocument">The JSON patch document representing the work item.</param>
        /// <param name="teamProject">The name or ID of the team project the work item is associated with.</param>
        /// <param name="workItemType">The work item type of the work item to create.</param>
        /// <returns></returns>
        WorkItem CreateWorkItem(Microsoft.VisualStudio.Services.WebApi.Patch.Json.JsonPatchDocument patchDocument, string teamProject, string workItemType);

        /// <summary>
        /// Updates a single work item.
        /// </summary>
        /// <param name="patchDocument">The JSON patch document representing the update.</param>
        /// <param name="id">The ID of the work item to update.</param>
        /// <returns></returns>
        WorkItem UpdateWorkItem(Microsoft.VisualStudio.Services.WebApi.Patch.Json.JsonPatchDocument patchDocument, int id);

        /// <summary>
        /// Returns the revisions of a work item.
        /// </summary>
        /// <param name="workItemId">The ID of the work item.</param>
        /// <param name="expand"></param>
        /// <param name="top">Max number of revisions to return.</param>
        /// <param name="skip">Number of revisions to skip.</param>
        /// <returns></returns>
        List<WorkItem> GetRevisions(int workItemId, WorkItemExpand expand, int top, int skip);

        /// <summary>
        /// Returns the list of updates for a work item ID.
        /// </summary>
        /// <param name="workItemId">The id of the work item to get updates for.</param>
        /// <param name="top">The maximum number of updates to return.</param>
        /// <param name="skip">The number of updates to skip.</param>
        /// <returns>An enumerable of work item updates.</returns>
        public List<WorkItemUpdate> GetUpdates(int workItemId, int top, int skip);

        /// <summary>
        /// Uploads an attachment.
        /// </summary>
        /// <param name="fileName">The name of the file.</param>
        /// <param name="projectName">The project ID or name</param>
        /// <param name="areaPath">The area path where the attachment exists</param>
        /// <returns><see cref="AttachmentReference"/></returns>
        AttachmentReference CreateAttachment(string fileName, string projectName, string areaPath = null);
    }
}
