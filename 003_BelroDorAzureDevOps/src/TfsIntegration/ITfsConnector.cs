using System;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.Identity;
using Microsoft.VisualStudio.Services.Common;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    /// <summary>
    /// A connection to the server exposing API and server versions and the authenticated identity;
    /// disposing it ends the connection.
    /// </summary>
    public interface ITfsConnector : IDisposable
    {
        Version ApiVersion { get; }
        AdoServerVersion ServerVersion { get; }
        Identity AuthorizedIdentity { get; }
    }

    public interface ITfsConnectorFactory
    {
        ITfsConnector CreateTfsConnector();
    }
}
