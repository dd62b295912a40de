using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.JiraIntegration
{
    public partial class JiraTestManagementHttpClient : ITestManagementHttpClient
    {
    }
}
