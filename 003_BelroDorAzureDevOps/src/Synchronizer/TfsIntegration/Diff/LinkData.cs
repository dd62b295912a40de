/*
 * Holds one work-item link as a plain pair: the id of the linked work item and the link type as a
 * string, with no behaviour of its own.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using BelroDor.AzureDevOps.Synchronizer.Model.TFSProject;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff
{
    public class LinkData
    {
        public int WorkItemId { get; set; }
        public string Type { get; set; }
    }
}
