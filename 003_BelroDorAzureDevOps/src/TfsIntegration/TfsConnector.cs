/*
 * Opens an authenticated connection to an Azure DevOps collection, keeps it and builds wrapped
 * HTTP clients on it. The constructor does all setup in order. It applies an optional TLS protocol
 * setting and picks credentials from the settings. It then creates the connection with a custom
 * certificate check and an optional diagnostic handler, and proves it by connecting and fetching
 * the team project. Last, it detects the API version and maps it to a server generation. That
 * generation decides which test-management and test-plan wrappers are returned. Dispose
 * disconnects and clears the connection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Identity;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    public class TfsConnector : ITfsServiceProvider, IDisposable, ITfsConnector
    {
        private readonly BelroDorTracer _tracer;
        private readonly SyncSettings _settings;
        private VssConnection _vssConnection;

        private bool IsConnected => _vssConnection != null;

        /// <summary>
        /// Maximum API version reported by the server, or 6.0 when it could not be detected.
        /// </summary>
        public Version ApiVersion { get; private set; }
        /// <summary>
        /// Derived from ApiVersion in InitializeApiVersion, and it picks the client wrappers below.
        /// </summary>
        public AdoServerVersion ServerVersion { get; private set; }
        public string TeamProjectName => _settings.TeamProjectName;

        public Microsoft.VisualStudio.Services.Identity.Identity AuthorizedIdentity => _vssConnection.AuthorizedIdentity;

        public IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient()
        {
            return new TfsWorkItemTrackingHttpClient(_vssConnection);
        }

        public ITestManagementHttpClient GetTestManagementHttpClient()
        {
            // Relies on AdoServerVersion values being ordered from oldest to newest. The first
            // bound that matches wins, and anything past Ado2019 gets the standard client.
            if (ServerVersion <= AdoServerVersion.Ado2017)
                return new Tfs2017TestManagementHttpClient(_vssConnection, _tracer);
            else if (ServerVersion <= AdoServerVersion.Ado2019)
                return new Ado2019TestManagementHttpClient(_vssConnection, _tracer);
            return new TfsTestManagementHttpClient(_vssConnection);
        }

        public IBuildHttpClient GetBuildHttpClient()
        {
            return new TfsBuildHttpClient(_vssConnection);
        }

        public ITestPlanHttpClient GetTestPlanHttpClient()
        {
            // Test-plan wrappers split only at Ado2019: that generation and anything ordered
            // before it use the 2017 wrapper.
            if (ServerVersion <= AdoServerVersion.Ado2019)
                return new Tfs2017TestPlanHttpClient(_vssConnection);
            return new TfsTestPlanHttpClient(_vssConnection);
        }

        public IGitHttpClient GetGitHttpClient()
        {
            return new TfsGitHttpClient(_vssConnection);
        }

        /// <summary>
        /// Order matters. The security protocol is set before any HTTP call, credentials are built
        /// before the connection, and authentication runs before the version query, which also
        /// calls the server. Any failure throws out of the constructor, so a partly built connector
        /// is never returned.
        /// </summary>
        public TfsConnector(SyncSettings settings, BelroDorTracer tracer)
        {
            _settings = settings;
            _tracer = tracer;

            InitializeSecurityProtocol();

            _vssConnection = CreateVssConnection(settings.TfsCollectionUrl, GetCredentials());
            Authenticate();

            InitializeApiVersion();

            // The interactive provider gets its success callback only after authentication and the
            // version probe have both succeeded.
            if (_settings.WasInteractiveCredentialsProviderUsed)
                _settings.InteractiveCredentialsProvider.OnAfterSuccessfulAuthentication(_settings);
        }

        private void InitializeApiVersion()
        {
            // When the version cannot be detected, both the released and the maximum version
            // default to 6.0, which maps to AdoNext.
            var apiVersions = GetApiVersion() ?? new Tuple<Version, Version>(new Version(6, 0), new Version(6, 0));

            // Item2 is the maximum version and drives the mapping, while Item1, the released
            // version, is only logged.
            ApiVersion = apiVersions.Item2;
            // Example: a maximum version of 5.1 is not below 5.0 but is below 6.0, so it maps to
            // Ado2019, and 2.0 maps to Unsupported. Unsupported is only stored here and does not
            // throw.
            ServerVersion =
                ApiVersion < new Version(3, 0) ? AdoServerVersion.Unsupported :
                ApiVersion < new Version(4, 0) ? AdoServerVersion.Ado2017 :
                ApiVersion < new Version(5, 0) ? AdoServerVersion.Ado2018 :
                ApiVersion < new Version(6, 0) ? AdoServerVersion.Ado2019 :
                AdoServerVersion.AdoNext;

            _tracer.LogVerbose($"ADO API Version: {ApiVersion} (released version: {apiVersions.Item1}), Server: {ServerVersion}");
        }

        private VssConnection CreateVssConnection(Uri collectionUrl, VssCredentials credentials)
        {
            // Cloning leaves the shared default settings unchanged while this connection gets its
            // own certificate callback.
            var settings = VssClientHttpRequestSettings.Default.Clone();
            settings.ServerCertificateValidationCallback = ServerCertificateValidationCallback;

            var defaultClientHandlers = Enumerable.Empty<DelegatingHandler>();

            // The diagnostic HTTP handler is added only when the tracer has the AdoHttp diagnostic
            // category enabled; otherwise no extra handlers are passed.
            if (_tracer.IsDiagCategoryEnabled("AdoHttp"))
                defaultClientHandlers = defaultClientHandlers.AddAfter(new TfsDiagHttpHandler(_tracer));

            return new VssConnection(collectionUrl, new VssHttpMessageHandler(credentials, settings), defaultClientHandlers);
        }

        private void InitializeSecurityProtocol()
        {
            // Without a configured value, the process-wide ServicePointManager setting is left as
            // it is. Setting it affects every connection in the process.
            if (_settings.SecurityProtocol.HasValue)
                ServicePointManager.SecurityProtocol = _settings.SecurityProtocol.Value;
        }

        /// <summary>
        /// A certificate with no policy errors is accepted. Otherwise it is accepted only when the
        /// resolved configuration names its thumbprint, compared ignoring case. It is rejected in
        /// every other case, including a null hash or a configuration that is not yet resolved.
        /// </summary>
        private bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;

            var certHash = certificate.GetCertHashString();
            if (certHash == null)
                return false;

            if (_settings.IsConfigurationResolved &&
                certHash.Equals(_settings.Configuration.Remote.IgnoreCertificateErrorsForThumbprint, StringComparison.InvariantCultureIgnoreCase))
            {
                _tracer.TraceInformation($"Ignoring SSL policy error(s) '{errors}' for certificate thumbprint '{certHash}'. It is recommended to install trusted certificates on the operating system. See http://link.example/belrodor-cert-error for details.");
                return true;
            }

            _tracer.TraceWarning($"SSL policy error(s) '{errors}' found for certificate thumbprint '{certHash}'. Install trusted certificates on the operating system or configure BelroDor to ignore the error for this certificate. See http://link.example/belrodor-cert-error for details.");
            return false;
        }

        /// <summary>
        /// Asks the work item tracking client for the location of the work item resource and
        /// returns its released and maximum versions. It returns null when the server gives no
        /// location, and InitializeApiVersion then falls back to 6.0.
        /// </summary>
        internal Tuple<Version, Version> GetApiVersion()
        {
            var client = _vssConnection.GetClient<WorkItemTrackingHttpClient>();
            var rl = client.GetResourceLocation(VssHttpClientBaseExtensions.GetWorkItemLocationId);
            if (rl != null)
                return new Tuple<Version, Version>(rl.ReleasedVersion, rl.MaxVersion);

            _tracer.LogVerbose("Unable to detect Azure DevOps API version.");
            return null;
        }

        private void Authenticate()
        {
            try
            {
                // Fetching the team project after connecting means a wrong project name or a
                // missing project permission also fails here. Wait() blocks, and failures surface
                // wrapped in an AggregateException.
                _vssConnection.ConnectAsync().Wait();

                var projectClient = _vssConnection.GetClient<ProjectHttpClient>();
                projectClient.GetProject(_settings.TeamProjectName).Wait();

                EventTracker.TrackTfsAuthentication(_settings.IsVsts, _settings.IsInteractiveAuthentication, true);
            }
            catch (Exception exception)
            {
                // Only errors the event tracker counts as normal are tracked as failed
                // authentication and wrapped, flattened, in a BelroDorException. Other errors are
                // rethrown unchanged with their stack trace.
                if (EventTracker.IsNormalError(exception))
                {
                    {
                        EventTracker.TrackTfsAuthentication(_settings.IsVsts, _settings.IsInteractiveAuthentication, false);

                        throw new BelroDorException("Unable to authenticate to the Azure DevOps server. This can be caused by wrong credentials, insufficient permissions or missing Personal Access Token scope. See http://link.example/belrodor-auth for details.", ExceptionExtensions.FlattenAggregateException(exception));
                    }
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Credentials are chosen in a fixed priority: interactive login first, then basic
        /// credentials for IsVsts settings, then basic credentials for a PAT, and finally NTLM
        /// Windows credentials built from the user name and password.
        /// </summary>
        private VssCredentials GetCredentials()
        {
            // The flag is reset first, so it is true only when the interactive provider supplied
            // the credentials; the constructor reads it after authentication.
            _settings.WasInteractiveCredentialsProviderUsed = false;
            if (_settings.IsInteractiveAuthentication)
            {
                if (_settings.InteractiveCredentialsProvider == null)
                    throw new BelroDorException("Interactive login is only supported on Windows using the .NET Console App (using the BelroDor.AzureDevOps.Console package). Please specify user name or PAT with the '--user' option.");

                _tracer.LogVerbose("Authenticating using interactive authentication...");
                _settings.WasInteractiveCredentialsProviderUsed = true;
                return _settings.InteractiveCredentialsProvider.GetCredentials(_settings);
            }

            if (_settings.IsVsts)
            {
                if (_settings.IsPATAuthentication)
                    _tracer.LogVerbose("Authenticating using personal access token (PAT, Azure DevOps)...");
                else
                    _tracer.LogVerbose("Authenticating using user name & password for user '" + _settings.UserName + "'...");

                // For IsVsts, PAT and user-name logins send the same basic credential, and the
                // branch above only changes the log message.
                return new VssBasicCredential(_settings.UserName, _settings.Password);
            }

            if (_settings.IsPATAuthentication)
            {
                _tracer.LogVerbose("Authenticating using personal access token (PAT)...");
                return new VssBasicCredential(_settings.UserName, _settings.Password);
            }
            else
            {
                _tracer.LogVerbose("Authenticating using NTLM authentication for user '" + _settings.UserName + "'...");
                return new VssCredentials(new WindowsCredential(new NetworkCredential(_settings.UserName, _settings.Password)));
            }
        }

        /// <summary>
        /// Treats the login as a personal access token when the user name or the password is at
        /// least 40 characters after expanding environment variables. Example: a 52-character token
        /// given as the user name yields true, while a 10-character user name with a null password
        /// yields false.
        /// </summary>
        public static bool GetIsPATAuthentication(string userName, string password = null)
        {
            return (userName != null && Environment.ExpandEnvironmentVariables(userName).Length >= 40) || (password != null && Environment.ExpandEnvironmentVariables(password).Length >= 40);
        }

        /// <summary>
        /// A second call does nothing, because the first call clears the connection.
        /// </summary>
        public void Dispose()
        {
            if (IsConnected)
            {
                _vssConnection.Disconnect();
                _vssConnection = null;
            }
        }
    }
}
