/*
 * Disposable server connection exposing the API version and the authorized identity.
 */
using System;
using Microsoft.VisualStudio.Services.Identity;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITfsConnector : IDisposable
    {
        Version ApiVersion { get; }
        Identity AuthorizedIdentity { get; }
    }
}
