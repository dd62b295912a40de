/*
 * A disposable connection to a remote server that reports server, API version, cloud flag and
 * user, exposes integration services, and registers into an object container.
 */
using System;
using BoDi;

namespace BelroDor.Integration
{
    public interface IRemoteConnection : IDisposable
    {
        string RemoteServer { get; }
        string RemoteServerApiVersion { get; }
        bool IsCloudServer { get; }
        string ConnectedUser { get; }
        IIntegrationServices IntegrationServices { get; }

        void RegisterTo(IObjectContainer objectContainer);
    }

    public interface IRemoteConnectionFactory
    {
        /// <summary>
        /// Each call opens a new connection.
        /// </summary>
        IRemoteConnection OpenRemoteConnection();
    }
}
