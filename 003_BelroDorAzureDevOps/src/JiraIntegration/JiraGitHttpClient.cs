using Microsoft.TeamFoundation.SourceControl.WebApi;
using BelroDor.AzureDevOps.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.JiraIntegration
{
    public partial class JiraGitHttpClient : IGitHttpClient
    {
    }
}
