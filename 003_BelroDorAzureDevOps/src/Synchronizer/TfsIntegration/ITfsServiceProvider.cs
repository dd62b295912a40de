/*
 * Extends the connector with accessors for four HTTP client wrappers: work items, test management,
 * builds and test plans.
 */
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITfsServiceProvider : ITfsConnector
    {
        IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient();
        ITestManagementHttpClient GetTestManagementHttpClient();
        IBuildHttpClient GetBuildHttpClient();
        ITestPlanHttpClient GetTestPlanHttpClient();
    }
}
