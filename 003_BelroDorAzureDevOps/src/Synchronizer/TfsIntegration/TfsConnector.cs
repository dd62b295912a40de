/*
 * Opens and authenticates a VssConnection to the configured collection in its constructor, then
 * hands out typed HTTP clients built on that connection. The constructor sets the TLS protocol,
 * picks credentials, connects and checks the project, detects the API version, and can default the
 * UseLegacyPublishApi setting. The detected maximum API version decides between the current and
 * Tfs2017 implementations of the test management client at 4.0 and of the test plan client at 6.0.
 * Dispose disconnects and drops the connection.
 */
using System;
using System.Net;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Identity;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TfsConnector : ITfsServiceProvider, ITfsConnector, IDisposable
    {
        private readonly BelroDorTracer _tracer;
        private readonly SyncSettings _settings;
        private VssConnection _vssConnection;

        /// <summary>
        /// Static, so it is shared by every connector in the process. It must be set before a
        /// connector is created with interactive authentication, or GetCredentials throws.
        /// </summary>
        public static ITfsInteractiveCredentialsProvider InteractiveCredentialsProvider { get; set; }

        private bool IsConnected
        {
            get { return _vssConnection != null; }
        }

        public Version ApiVersion { get; private set; }

        public string TeamProjectName { get { return _settings.TeamProjectName; } }
        public Identity AuthorizedIdentity => _vssConnection.AuthorizedIdentity;

        public IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient()
        {
            return new TfsWorkItemTrackingHttpClient(_vssConnection);
        }

        public ITestManagementHttpClient GetTestManagementHttpClient()
        {
            // For example, a maximum version of 3.2 gets Tfs2017TestManagementHttpClient, while
            // 4.0 or 5.1 gets TfsTestManagementHttpClient.
            if (ApiVersion >= new Version(4, 0))
                return new TfsTestManagementHttpClient(_vssConnection);

            return new Tfs2017TestManagementHttpClient(_vssConnection);
        }

        public IBuildHttpClient GetBuildHttpClient()
        {
            return new TfsBuildHttpClient(_vssConnection);
        }

        public ITestPlanHttpClient GetTestPlanHttpClient()
        {
            // Switches at 6.0: a server reporting 5.1 gets the Tfs2017 implementation, and 6.0
            // gets the current one.
            if (ApiVersion >= new Version(6, 0))
                return new TfsTestPlanHttpClient(_vssConnection);

            return new Tfs2017TestPlanHttpClient(_vssConnection);
        }

        public TfsConnector(SyncSettings settings, BelroDorTracer tracer)
        {
            _settings = settings;
            _tracer = tracer;
            // Runs before the connection is created, so the configured protocol is in place for
            // its first requests.
            InitializeSecurityProtocol();
            _vssConnection = new VssConnection(settings.TfsCollectionUrl, GetCredentials());
            Authenticate();
            // If detection fails, both the released and maximum versions default to 6.0, which
            // selects the newest clients.
            var apiVersions = GetApiVersion() ?? new Tuple<Version, Version>(new Version(6,0), new Version(6,0));
            // Item2 is the maximum version and drives every client choice; Item1, the released
            // version, is only logged.
            ApiVersion = apiVersions.Item2;
            _tracer.LogDebug($"ADO API Version: {ApiVersion} (released version: {apiVersions.Item1})");
            // An explicit UseLegacyPublishApi value is kept. Otherwise it becomes true only for
            // maximum versions from 4.0 to 5.1: for example, 5.0 gives true, while 3.2 and 6.0
            // give false.
            if (settings.IsConfigurationResolved)
                settings.Configuration.Remote.UseLegacyPublishApi = settings.Configuration.Remote.UseLegacyPublishApi ??
                                                                    (ApiVersion >= new Version(4, 0) && ApiVersion <= new Version(5, 1));
        }

        private void InitializeSecurityProtocol()
        {
            // With no configured protocol, the process-wide ServicePointManager setting is left as
            // it is; setting one affects every connection in the process.
            if (_settings.SecurityProtocol != null)
                ServicePointManager.SecurityProtocol = _settings.SecurityProtocol.Value;
        }

        internal Tuple<Version, Version> GetApiVersion()
        {
            // The reflection helper returns null when it cannot reach the location, and that null
            // falls through to the logged null result below.
            var resourceLocation = _vssConnection.GetClient<WorkItemTrackingHttpClient>()
                .GetResourceLocation(VssHttpClientBaseExtensions.GetWorkItemLocationId); // undocumented and unsupported access to Api version
            if (resourceLocation != null)
                return new Tuple<Version, Version>(resourceLocation.ReleasedVersion, resourceLocation.MaxVersion);

            _tracer.LogDebug("Unable to detect Azure DevOps API version.");
            return null;
        }

        private void Authenticate()
        {
            try
            {
                _vssConnection.ConnectAsync().Wait();
                // Fetching the project by name after connecting makes an unknown or unreachable
                // project fail here as an authentication error.
                _vssConnection.GetClient<ProjectHttpClient>().GetProject(_settings.TeamProjectName).Wait();
                EventTracking.EventTracker.TrackTfsAuthentication(_settings.IsVsts, _settings.IsInteractiveAuthentication, true);
            }
            catch (Exception exception)
            {
                // Errors the tracker counts as normal are tracked as a failed authentication and
                // rethrown wrapped, with the AggregateException from Wait flattened; any other
                // error propagates unchanged.
                if (EventTracking.EventTracker.IsNormalError(exception))
                {
                    EventTracking.EventTracker.TrackTfsAuthentication(_settings.IsVsts, _settings.IsInteractiveAuthentication, false);
                    throw new BelroDorException("Unable to authenticate to the Azure DevOps server.", EventTracking.EventTracker.FlattenAggregateException(exception));
                }

                throw;
            }
        }

        private VssCredentials GetCredentials()
        {
            // Interactive sign-in is checked first, before the service, PAT and NTLM cases below.
            if (_settings.IsInteractiveAuthentication)
            {
                if (InteractiveCredentialsProvider == null)
                    throw new BelroDorException("Interactive login is only supported on Windows using the .NET Console App (using the BelroDor.AzureDevOps.Console package). Please specify user name or PAT with the '--user' option.");

                _tracer.LogDebug($"Authenticating using interactive authentication...");
                return InteractiveCredentialsProvider.GetCredentials(_settings);
            }

            // On Azure DevOps Services, both a PAT and a user name with password go through basic
            // credentials; only the log message differs.
            if (_settings.IsVsts)
            {
                if (_settings.IsPATAuthentication)
                    _tracer.LogDebug($"Authenticating using personal access token (PAT, Azure DevOps)...");
                else
                    _tracer.LogDebug($"Authenticating using user name & password for user '{_settings.UserName}'...");

                return (FederatedCredential)new VssBasicCredential(_settings.UserName, _settings.Password);
            }

            if (_settings.IsPATAuthentication)
            {
                _tracer.LogDebug($"Authenticating using personal access token (PAT)...");
                return (FederatedCredential)new VssBasicCredential(_settings.UserName, _settings.Password);
            }

            // The remaining case, a server without PAT, uses Windows credentials built from the
            // user name and password.
            _tracer.LogDebug($"Authenticating using NTLM authentication for user '{_settings.UserName}'...");
            return new VssCredentials(new WindowsCredential(new NetworkCredential(_settings.UserName, _settings.Password)));
        }

        public void Dispose()
        {
            // Because the connection is cleared after disconnecting, a second Dispose call does
            // nothing.
            if (IsConnected)
            {
                _vssConnection.Disconnect();
                _vssConnection = null;
            }
        }
    }
}
