/*
 * Returns interactive Visual Studio client credentials without reading the settings, and performs
 * no action after a successful authentication.
 */
using Microsoft.VisualStudio.Services.Client;
using Microsoft.VisualStudio.Services.Client.Interactive;
using Microsoft.VisualStudio.Services.Common;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TfsInteractiveCredentialsProvider : ITfsInteractiveCredentialsProvider
    {
        public VssCredentials GetCredentials(SyncSettings settings)
        {
            return new VssClientCredentials();
        }

        public void OnAfterSuccessfulAuthentication(SyncSettings settings)
        {
        }
    }
}
