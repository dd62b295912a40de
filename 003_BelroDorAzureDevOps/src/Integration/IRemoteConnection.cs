using System;

namespace BelroDor.AzureDevOps.Integration
{
    /// <summary>
    /// A remote connection to Azure DevOps/Jira instance
    /// </summary>
    public interface IRemoteConnection : IDisposable
    {
        /// <summary>
        /// Gets the remote server url
        /// </summary>
        string RemoteServer { get; }
        /// <summary>
        /// Gets the API version of the remote server
        /// </summary>
        string RemoteServerApiVersion { get; }
        /// <summary>
        /// Gets whether the remote server is a cloud server
        /// </summary>
        bool IsCloudServer { get; }
        /// <summary>
        /// Gets the authenticated user
        /// </summary>
        string ConnectedUser { get; }

        /// <summary>
        /// Gets an instance of <see cref="IntegrationServices"/> (for Azure TFS or for Jira)
        /// </summary>
        IIntegrationServices IntegrationServices { get; }
    }
}
