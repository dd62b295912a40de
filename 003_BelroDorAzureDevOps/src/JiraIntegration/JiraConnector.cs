/*
 * Connects to a Jira server and exposes it through the same connector and service-provider
 * interfaces used for Azure DevOps. The constructor builds one HttpClient with the base URL, Basic
 * credentials and a JSON Accept header. It wraps that client in a JiraConnection and a work item
 * client, then sends a probe request, so a connector only exists once authentication has
 * succeeded. Work item requests all go through that one shared client, while test, test plan and
 * Git clients are created fresh on each call.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.VisualStudio.Services.Identity;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.JiraIntegration.RestApi;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.JiraIntegration
{
    partial class JiraConnector : ITfsServiceProvider, ITfsConnector, IDisposable
    {
        public const string JiraDebugDiagCategory = "JiraDebug";

        public bool IsJiraCloud => _settings.TfsCollectionUrl.ToString().TrimEnd('/').EndsWith(".atlassian.net", StringComparison.InvariantCultureIgnoreCase);

        private readonly SyncSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly HttpClient _jiraHttpClient;
        private readonly JiraConnection _jiraConnection;
        private readonly JiraWorkItemTrackingHttpClient _workItemTrackingHttpClient;
        public Version ApiVersion { get; } = new Version("3.0");
        public AdoServerVersion ServerVersion { get; } = AdoServerVersion.Ado;
        public Identity AuthorizedIdentity { get; } = null;

        /// <summary>
        /// Ends with Authenticate, so a failed probe makes construction throw instead of returning
        /// an unusable connector.
        /// </summary>
        public JiraConnector(SyncSettings settings, BelroDorTracer tracer)
        {
            _settings = settings;
            _tracer = tracer;
            _jiraHttpClient = new HttpClient();
            _jiraHttpClient.BaseAddress = settings.TfsCollectionUrl;
            // The header is set once here, so credentials changed in the settings later are not
            // picked up by this instance.
            _jiraHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", GetEncodedCredentials(_settings.UserName, _settings.Password));
            _jiraHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _jiraConnection = new JiraConnection(_jiraHttpClient, _tracer);
            _workItemTrackingHttpClient = new JiraWorkItemTrackingHttpClient(_jiraConnection, _tracer, _settings);

            Authenticate();
        }

        /// <summary>
        /// Uses a project details request as a credential check and records the outcome either way.
        /// </summary>
        private void Authenticate()
        {
            try
            {
                _workItemTrackingHttpClient.GetProjectDetails();
                EventTracker.TrackJiraAuthentication(IsJiraCloud, _settings.IsInteractiveAuthentication, true);
            }
            catch (Exception ex)
            {
                // Only errors classed as normal are wrapped into a BelroDorException with the
                // flattened cause; any other exception is rethrown unchanged by the bare throw,
                // keeping its stack trace.
                if (EventTracker.IsNormalError(ex))
                {
                    EventTracker.TrackJiraAuthentication(IsJiraCloud, _settings.IsInteractiveAuthentication, false);
                    throw new BelroDorException("Unable to authenticate to the Jira server. This can be caused by wrong credentials, insufficient permissions or expires API Token. See https://docs.example/belrodor-jira-auth for details.", ex.FlattenAggregateException());
                }
                throw;
            }
        }

        /// <summary>
        /// Encodes "user:password" as UTF-8 and then Base64, as the Basic scheme needs; for example
        /// user "a" and password "b" give "a:b", which encodes to "YTpi".
        /// </summary>
        private string GetEncodedCredentials(string userName, string password)
        {
            string mergedCredentials = userName + ":" + password;
            byte[] byteCredentials = UTF8Encoding.UTF8.GetBytes(mergedCredentials);
            return Convert.ToBase64String(byteCredentials);
        }

        #region Jira Services

        /// <summary>
        /// Returns the same instance every time, which shares the connection created in the
        /// constructor.
        /// </summary>
        public IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient()
        {
            return _workItemTrackingHttpClient;
        }

        public ITestManagementHttpClient GetTestManagementHttpClient()
        {
            return new JiraTestManagementHttpClient();
        }

        public ITestPlanHttpClient GetTestPlanHttpClient()
        {
            return new JiraTestPlanHttpClient();
        }

        public IGitHttpClient GetGitHttpClient()
        {
            return new JiraGitHttpClient();
        }

        #endregion

        /// <summary>
        /// Disposes only the connection; the work item client holds no separate disposal here.
        /// </summary>
        public void Dispose()
        {
            _jiraConnection.Dispose();
        }
    }
}
