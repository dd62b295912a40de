/*
 * Extension methods on IWorkItemTrackingHttpClient. AsNative unwraps AdoWorkItemTrackingHttpClient
 * and throws for any other implementation. CreateAttachment opens a file through the given
 * IFileSystem and uploads it as a work item attachment.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using BelroDor.IO;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public static class WorkItemTrackingHttpClientExtensions
    {
        public static WorkItemTrackingHttpClient AsNative(this IWorkItemTrackingHttpClient workItemTrackingHttpClient)
        {
            if (workItemTrackingHttpClient is AdoWorkItemTrackingHttpClient adoWorkItemTrackingHttpClient)
                return adoWorkItemTrackingHttpClient.AsNative();

            throw new InvalidOperationException("Real Azure DevOps connection required");
        }

        public static AttachmentReference CreateAttachment(this IWorkItemTrackingHttpClient workItemTrackingHttpClient, string fileName, string projectName, IFileSystem fileSystem, string areaPath = null)
        {
            // The file is opened read-only with FileShare.ReadWrite, so others may still hold it
            // open for writing. The using declaration closes the stream once the upload returns or
            // throws.
            using var uploadStream = fileSystem.File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The full path is passed on, and AdoWorkItemTrackingHttpClient keeps only the file
            // name for the attachment.
            return workItemTrackingHttpClient.CreateAttachment(uploadStream, fileName, projectName, areaPath);
        }
    }
}
