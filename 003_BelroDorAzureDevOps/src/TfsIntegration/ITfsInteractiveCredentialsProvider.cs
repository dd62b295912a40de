/*
 * Gets interactive credentials for the given sync settings and is notified when authentication
 * succeeds.
 */
using Microsoft.VisualStudio.Services.Common;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public interface ITfsInteractiveCredentialsProvider
    {
        VssCredentials GetCredentials(SyncSettings settings);
        void OnAfterSuccessfulAuthentication(SyncSettings settings);
    }
}
