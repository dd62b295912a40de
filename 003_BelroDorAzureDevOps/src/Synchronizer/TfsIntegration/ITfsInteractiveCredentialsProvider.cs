/*
 * Contract producing VssCredentials from the given SyncSettings.
 */
using Microsoft.VisualStudio.Services.Common;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITfsInteractiveCredentialsProvider
    {
        VssCredentials GetCredentials(SyncSettings settings);
    }
}
