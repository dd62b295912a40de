// Stand-in for Microsoft.VisualStudio.Services.WebApi.VssConnection and VssHttpClientBase of the Azure
// DevOps client libraries (not served): a connection to a collection URL that hands out the REST
// clients. The clients work on the stand-in server's store (AdoStore.cs), not over the network.
using System;
using System.Threading.Tasks;
using BelroDor.Stubs.AzureDevOps;
using Microsoft.VisualStudio.Services.Client;
using Microsoft.VisualStudio.Services.Common;

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        private bool disconnected;

        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            BaseUrl = baseUrl;
            Credentials = credentials;
        }

        public Uri BaseUrl { get; }
        public VssCredentials Credentials { get; }
        public VssClientHttpRequestSettings Settings { get; } = new VssClientHttpRequestSettings();

        /// <summary>Reads the store once, so a store file that cannot be read fails here.</summary>
        public Task ConnectAsync()
        {
            return Task.Run(() => AdoStore.Read(store => store));
        }

        public T GetClient<T>() where T : VssHttpClientBase
        {
            if (disconnected)
                throw new ObjectDisposedException(nameof(VssConnection));
            return (T)Activator.CreateInstance(typeof(T), BaseUrl, Credentials);
        }

        public void Disconnect()
        {
            disconnected = true;
        }
    }

    public abstract class VssHttpClientBase
    {
        protected VssHttpClientBase(Uri baseUrl, VssCredentials credentials)
        {
            BaseAddress = baseUrl;
            Credentials = credentials;
        }

        public Uri BaseAddress { get; }
        protected VssCredentials Credentials { get; }

        protected string GetWorkItemUrl(int id) => BaseAddress.AbsoluteUri.TrimEnd('/') + "/_apis/wit/workItems/" + id;
    }
}
