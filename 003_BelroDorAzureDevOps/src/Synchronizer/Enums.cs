/*
 * Enumerations for the synchronization action and for the outcome of a local-versus-remote
 * conflict.
 */
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.Synchronizer
{
    public enum SyncAction
    {
        Push = 0,
        Pull = 1,
        /// <summary>
        /// Implicitly 2, one past Pull.
        /// </summary>
        PublishTestResults
    }

    public enum ConflictResolutionResult
    {
        Unknown = 0,
        Local = 1,
        Remote = 2,
        Skip = 3,
        Quit = 4
    }

}
