/*
 * Returns default VssClientCredentials for interactive sign-in without reading the settings; an
 * instance can be assigned to TfsConnector.InteractiveCredentialsProvider.
 */
using Microsoft.VisualStudio.Services.Client;
using Microsoft.VisualStudio.Services.Common;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TfsInteractiveCredentialsProvider : ITfsInteractiveCredentialsProvider
    {
        public VssCredentials GetCredentials(SyncSettings settings)
        {
            return new VssClientCredentials();
        }
    }
}
