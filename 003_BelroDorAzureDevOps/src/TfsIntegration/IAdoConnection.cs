using Microsoft.VisualStudio.Services.Identity;
using BelroDor.AzureDevOps.Integration;
using System;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    /// <summary>
    /// Remote connection to a TFS/AZDO instance
    /// </summary>
    public interface IAdoConnection : IRemoteConnection, IDisposable
    {
        /// <summary>
        /// Gets the API version of the server
        /// </summary>
        System.Version AdoApiVersion { get; }

        /// <summary>
        /// Gets the version of the server
        /// </summary>
        AdoServerVersion ServerVersion { get; }

        /// <summary>
        /// Gets the logged identity.
        /// </summary>
        Identity AuthorizedIdentity { get; }
    }
}
