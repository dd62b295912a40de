using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.JiraIntegration
{
    public partial class JiraTestPlanHttpClient : ITestPlanHttpClient
    {
    }
}
