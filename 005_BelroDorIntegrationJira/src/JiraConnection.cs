/*
 * Represents one connection to a Jira server for synchronization, and Initialize must run before
 * the connection is used. It builds the REST API connection (API version 3 for Cloud, 2 otherwise)
 * and chooses the integration services for the configured test case management solution and Jira
 * product. It then authenticates by loading the configured project and the current user, and
 * finally notifies the services. The IRemoteConnection members report the server, API version and
 * user from that state, and Dispose releases the API connection.
 */
using System;
using System.Net.Http;
using BelroDor.Configuration;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.Jira.ZephyrScale;
using BelroDor.Integration.Jira.JiraTcm;
using BelroDor.Tracing;
using BelroDor.Utils;
using BoDi;

namespace BelroDor.Integration.Jira
{
    public class JiraConnection : IRemoteConnection, IDisposable
    {
        protected readonly SyncSettings _settings;
        protected readonly BelroDorTracer _tracer;
        protected readonly IObjectContainer _objectContainer;
        protected readonly JiraProduct _jiraProduct;

        public IIntegrationServices IntegrationServices { get; private set; }

        protected IJiraApiConnection JiraApiConnection { get; private set; }

        /// <summary>
        /// Decided from the server URL alone, whereas Initialize and the interface members use the
        /// configured _jiraProduct.
        /// </summary>
        public bool IsJiraCloud => _settings.RemoteServerUrl.EndsWith(".atlassian.net", StringComparison.InvariantCultureIgnoreCase);
        public User AuthorizedUser { get; private set; }

        #region IRemoteConnection
        /// <summary>
        /// Gives a text such as 'Jira.Cloud.NativeTcmV3', built from the enum names of the product
        /// and the TCM solution.
        /// </summary>
        string IRemoteConnection.RemoteServer => $"Jira.{_jiraProduct}.{_settings.Configuration.Jira.TcmSolution}";
        /// <summary>
        /// Services derived from JiraIntegrationServices report their own version, which a subclass
        /// may override; any other services fall back to the API connection's version.
        /// </summary>
        string IRemoteConnection.RemoteServerApiVersion => (IntegrationServices as JiraIntegrationServices)?.ApiVersion ?? $"{JiraApiConnection.ApiVersion}";
        bool IRemoteConnection.IsCloudServer => _jiraProduct == JiraProduct.Cloud;
        /// <summary>
        /// Null until authentication has loaded the user.
        /// </summary>
        string IRemoteConnection.ConnectedUser => AuthorizedUser?.EmailAddress;
        #endregion


        public virtual void Initialize()
        {
            // The API connection is created first because the services receive it and Authenticate
            // uses it.
            JiraApiConnection = CreateJiraApiConnection(_tracer, _settings, _jiraProduct == JiraProduct.Cloud ? 3 : 2);
            IntegrationServices = CreateIntegrationServices();
            // Authentication stores the project id on the connection before OnAuthenticated runs,
            // so services can rely on it there.
            Authenticate();
            IntegrationServices.OnAuthenticated(this);
        }

        protected virtual IJiraApiConnection CreateJiraApiConnection(BelroDorTracer tracer, SyncSettings settings, int apiVersion)
        {
            return RestApi.JiraApiConnection.Create(tracer, settings, apiVersion);
        }

        public void RegisterTo(IObjectContainer objectContainer)
        {
            objectContainer.RegisterInstanceAs<IRemoteConnection>(this);
        }

        private void Authenticate()
        {
            try
            {
                // Loading the project is the first authenticated request, so wrong credentials or
                // missing permissions fail here; its id is kept on the connection for later calls.
                var project = JiraApiConnection.Api.GetProject(_settings.RemoteProjectName);
                JiraApiConnection.SetProjectId(project.Id);
                AuthorizedUser = JiraApiConnection.Api.GetCurrentUser();
            }
            catch (Exception e)
            {
                // Errors accepted by IsNormalError are wrapped as an invalid-credentials error;
                // all other errors are rethrown with their stack trace intact.
                if (e.IsNormalError())
                {
                    throw new BelroDorException(ErrorCode.InvalidCreds, "Unable to authenticate to the Jira server. This can be caused by wrong credentials, insufficient permissions or expired API Token. See https://help.example/jira-auth for details.", e.FlattenAggregateException());
                }
                throw;
            }
        }

        protected virtual IIntegrationServices CreateIntegrationServices()
        {
            switch (_settings.Configuration.Jira.TcmSolution)
            {
                case JiraTcmSolution.ZephyrScaleV1:
                    // On Cloud, Zephyr Scale uses the V2 services built directly; on other servers
                    // it uses V1, built through the container with the API connection as an extra
                    // argument.
                    return _jiraProduct != JiraProduct.Cloud ?
                        _objectContainer.CreateWithResolvedArgs<JiraZephyrScaleApiV1IntegrationServices>(JiraApiConnection) :
                        new JiraZephyrScaleApiV2IntegrationServices(JiraApiConnection, _tracer, _settings);
                // Both native settings pick V2 or V3 by the Jira product, not by the number in the
                // setting.
                case JiraTcmSolution.NativeTcmV2:
                case JiraTcmSolution.NativeTcmV3:
                    return _jiraProduct != JiraProduct.Cloud ?
                            _objectContainer.CreateWithResolvedArgs<JiraTcmApiV2IntegrationServices>(JiraApiConnection) :
                            _objectContainer.CreateWithResolvedArgs<JiraTcmApiV3IntegrationServices>(JiraApiConnection);
            }

            // Reached only for a TCM solution that none of the cases above handles.
            throw new BelroDorConfigurationException(ConfigErrorCode.InvalidTcmSolution, $"Invalid configured TCM solution: {_settings.Configuration.Jira.TcmSolution}");
        }

        #region IDisposable impl

        public void Dispose()
        {
            // The null check covers disposal before Initialize has created the API connection.
            JiraApiConnection?.Dispose();
        }

        #endregion
    }
}
