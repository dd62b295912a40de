/*
 * A disposable remote connection that also hands out typed clients for work item tracking, test
 * management, builds, test plans and Git.
 */
using BelroDor.AzureDevOps.Integration;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using System;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public interface ITfsServiceProvider : IRemoteConnection, IDisposable
    {
        IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient();

        ITestManagementHttpClient GetTestManagementHttpClient();

        IBuildHttpClient GetBuildHttpClient();

        ITestPlanHttpClient GetTestPlanHttpClient();

        IGitHttpClient GetGitHttpClient();
    }
}
