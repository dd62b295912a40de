/*
 * Describes a disposable remote connection to an Azure DevOps server. It reports the API version,
 * server version, authorized identity and remote project name. It also hands out typed HTTP
 * clients for work item tracking, test management, builds, test plans and Git, and gives the
 * relation types.
 */
using Microsoft.VisualStudio.Services.Identity;
using System;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;

namespace BelroDor.Integration.AzureDevOps
{
    public interface IAdoConnection : IRemoteConnection, IDisposable
    {
        Version AdoApiVersion { get; }
        AdoServerVersion ServerVersion { get;}
        Microsoft.VisualStudio.Services.Identity.Identity AuthorizedIdentity { get; }
        string RemoteProjectName { get; }
        IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient();
        ITestManagementHttpClient GetTestManagementHttpClient();
        IBuildHttpClient GetBuildHttpClient();
        ITestPlanHttpClient GetTestPlanHttpClient();
        IGitHttpClient GetGitHttpClient();

        RelationTypes GetRelationTypes();
    }
}
