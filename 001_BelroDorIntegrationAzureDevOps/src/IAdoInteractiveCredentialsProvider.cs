/*
 * Supplies Azure DevOps credentials with their authentication settings from the tool settings, and
 * is called back with a file system once authentication succeeds.
 */
using Microsoft.VisualStudio.Services.Common;
using BelroDor.Integration.Authentication;
using BelroDor.IO;

namespace BelroDor.Integration.AzureDevOps
{
    public interface IAdoInteractiveCredentialsProvider
    {
        (VssCredentials, AuthenticationSettings) GetCredentials(BelroDorSettings settings);

        void OnAfterSuccessfulAuthentication(BelroDorSettings settings, IFileSystem fileSystem);
    }
}
