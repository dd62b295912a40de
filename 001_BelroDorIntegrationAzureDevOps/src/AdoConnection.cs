/*
 * Opens an authenticated connection to an Azure DevOps or Team Foundation Server collection and
 * hands out typed REST clients that all share that one underlying VssConnection. The constructor
 * runs a fixed sequence. It resolves the interactive provider, applies the configured TLS protocol
 * and builds credentials from the authentication settings. It then creates the connection with a
 * certificate-validation callback, optionally authenticates, detects the API version and rejects
 * old servers. Only after that are the integration services told about the connection, and the
 * interactive provider is notified if it supplied the credentials. Dispose disconnects and clears
 * the shared connection field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BoDi;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.IO;
using BelroDor.Integration.Authentication;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Telemetry;
using Microsoft.TeamFoundation.Build2.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.VisualStudio.Services.Client;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;

namespace BelroDor.Integration.AzureDevOps
{
    /// <summary>
    /// Serves both as IAdoConnection and as IRemoteConnection; RegisterTo publishes this same
    /// instance under both interfaces.
    /// </summary>
    public class AdoConnection : IAdoConnection
    {
        /// <summary>
        /// Used when the SDK's callback property takes a request, an X509Certificate2, a chain and
        /// policy errors; the instance method ServerCertificateValidationCallback converts to this
        /// delegate type.
        /// </summary>
        private static class ServerCertificateValidationCallbackSetter
        {
            //Newer version of the SDK already have a delegate type for the callback.
            public static void SetServerCertificateValidationCallback(VssClientHttpRequestSettings vssHttpRequestSettings, Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> callback)
            {
                vssHttpRequestSettings.ServerCertificateValidationCallback = callback;
            }
        }

        /// <summary>
        /// Provides a workaround for bug 147980.
        /// </summary>
        public static class LegacyServerCertificateValidationCallbackSetter
        {
            /// <summary>
            /// Looks the property up by name at run time so the code compiles against either SDK
            /// shape; the result is null when the settings type has no such property.
            /// </summary>
            private static PropertyInfo GetCallbackSetterProperty(VssClientHttpRequestSettings vssHttpRequestSettings)
            {
                return vssHttpRequestSettings.GetType().GetProperty("ServerCertificateValidationCallback");
            }

            //I would prefer a direct type/interface check but the v10 version in which the type was introduced is not yet available.
            public static bool IsLegacySetterNeeded(VssClientHttpRequestSettings vssHttpRequestSettings)
            {
                var callbackProperty = GetCallbackSetterProperty(vssHttpRequestSettings);
                // The reflection path is chosen only when the property exists and is typed
                // RemoteCertificateValidationCallback; in every other case the strongly typed
                // setter is used.
                return callbackProperty != null &&
                       callbackProperty.PropertyType == typeof (RemoteCertificateValidationCallback);
            }

            public static void SetServerCertificateValidationCallback(VssClientHttpRequestSettings vssHttpRequestSettings, RemoteCertificateValidationCallback callback)
            {
                var callbackProperty = GetCallbackSetterProperty(vssHttpRequestSettings);
                // Relies on IsLegacySetterNeeded having returned true, which guarantees the
                // property was found.
                callbackProperty.SetValue(vssHttpRequestSettings, callback);
            }
        }

        private readonly BelroDorTracer _tracer;
        private readonly IObjectContainer _objectContainer;
        private readonly BelroDorSettings _settings;
        /// <summary>
        /// Built once in the constructor and shared by every client getter; Dispose sets it to
        /// null, which is what IsConnected checks.
        /// </summary>
        private VssConnection? _vssConnection;
        private IAdoInteractiveCredentialsProvider? _interactiveCredentialsProvider;
        /// <summary>
        /// True only when the interactive branch of GetCredentialsInternal produced the
        /// credentials; it decides whether the provider gets the success notification.
        /// </summary>
        private bool _wasInteractiveCredentialsProviderUsed;
        /// <summary>
        /// Lazy so AdoIntegrationServices is created with this connection on first use; the
        /// constructor forces creation right after version detection.
        /// </summary>
        private readonly Lazy<IIntegrationServices> _integrationServices;

        private bool IsConnected => _vssConnection != null;

        public Version? AdoApiVersion { get; private set; }

        public AdoServerVersion ServerVersion { get; private set; }
        public string RemoteProjectName => _settings.RemoteProjectName!;
        public Microsoft.VisualStudio.Services.Identity.Identity? AuthorizedIdentity => _vssConnection?.AuthorizedIdentity;

        internal VssConnection? VssConnection => _vssConnection;
        /// <summary>
        /// Reports the enum name of the detected server bucket, for example Ado2022 for a maximum
        /// API version of 7.0.
        /// </summary>
        string IRemoteConnection.RemoteServer => ServerVersion.ToString();
        string? IRemoteConnection.RemoteServerApiVersion => AdoApiVersion?.ToString();
        /// <summary>
        /// Only the top bucket counts as cloud, which means a maximum API version of 7.1 or higher.
        /// </summary>
        bool IRemoteConnection.IsCloudServer => ServerVersion == AdoServerVersion.Ado;
        /// <summary>
        /// The "D" format gives the hyphenated GUID form; the value is null when disconnected or
        /// when no identity was authorized.
        /// </summary>
        string? IRemoteConnection.ConnectedUser => AuthorizedIdentity?.Id.ToString("D");

        /// <summary>
        /// Each getter wraps the shared connection in a new client object per call and assumes the
        /// constructor created the connection.
        /// </summary>
        public IWorkItemTrackingHttpClient GetWorkItemTrackingHttpClient()
        {
            return new AdoWorkItemTrackingHttpClient(_vssConnection!);
        }

        public ITestManagementHttpClient GetTestManagementHttpClient()
        {
            return new AdoTestManagementHttpClient(_vssConnection!, _tracer);
        }

        public IBuildHttpClient GetBuildHttpClient()
        {
            return new AdoBuildHttpClient(_vssConnection!);
        }

        public ITestPlanHttpClient GetTestPlanHttpClient()
        {
            return new AdoTestPlanHttpClient(_vssConnection!);
        }

        public IGitHttpClient GetGitHttpClient()
        {
            return new AdoGitHttpClient(_vssConnection!);
        }

        public RelationTypes GetRelationTypes()
        {
            return _objectContainer.Resolve<RelationTypes>();
        }

        public IIntegrationServices IntegrationServices => _integrationServices.Value;

        public void RegisterTo(IObjectContainer objectContainer)
        {
            // Registering under both interfaces makes consumers of either contract receive this
            // same instance.
            objectContainer.RegisterInstanceAs<IAdoConnection>(this);
            objectContainer.RegisterInstanceAs<IRemoteConnection>(this);
        }

        /// <summary>
        /// With performAuthenticate false, the connect-and-project check is skipped, but API
        /// version detection still sends a request through the connection.
        /// </summary>
        public AdoConnection(BelroDorSettings settings, BelroDorTracer tracer, IObjectContainer objectContainer, bool performAuthenticate = true)
        {
            _settings = settings;
            _tracer = tracer;
            _objectContainer = objectContainer ?? throw new ArgumentNullException(nameof(objectContainer));

            // The provider must be resolved before GetCredentials runs, because the interactive
            // branch throws when it is null.
            InitializeInteractiveAuthentication();
            // Applied before the connection exists so the protocol is in place for its first
            // request.
            InitializeSecurityProtocol();

            // Credential building runs first and throws for missing or unsupported settings, so no
            // connection object is created in those cases.
            _vssConnection = CreateVssConnection(settings.RemoteServerUrl!, GetCredentials());

            _integrationServices = new Lazy<IIntegrationServices>(() => objectContainer.CreateWithResolvedArgs<AdoIntegrationServices>(this));


            if (performAuthenticate)
            {
                Authenticate();
            }

            // Runs after authentication so the version query is made with verified credentials; a
            // rejected server version makes the constructor throw.
            InitializeApiVersion();

            // Forces creation of the lazy integration services and passes them the fully
            // initialized connection.
            _integrationServices.Value.OnAuthenticated(this);

            if (_wasInteractiveCredentialsProviderUsed)
            {
                // Reached only after authentication and version checks succeeded, so the provider
                // is notified only about credentials that worked.
                _interactiveCredentialsProvider!.OnAfterSuccessfulAuthentication(_settings, _objectContainer.Resolve<IFileSystem>());
            }
        }

        private void InitializeApiVersion()
        {
            //fall back to a reasonable API version that is used in BelroDor
            var actualApiVersion = GetApiVersion() ?? Tuple.Create(new Version(6, 0), new Version(6, 0));
            // The maximum supported version (Item2) decides the bucket, not the released one. For
            // example, a maximum of 7.1 maps to Ado, 6.0 maps to Ado2020, and 5.1 maps to Ado2019,
            // which is rejected below. The 6.0 fallback therefore lands on Ado2020.
            AdoApiVersion = actualApiVersion.Item2;
            ServerVersion =
                AdoApiVersion < new Version(3, 0) ? AdoServerVersion.Unknown :
                AdoApiVersion < new Version(4, 0) ? AdoServerVersion.Tfs2017 :
                AdoApiVersion < new Version(5, 0) ? AdoServerVersion.Tfs2018 :
                AdoApiVersion < new Version(6, 0) ? AdoServerVersion.Ado2019 :
                AdoApiVersion < new Version(7, 0) ? AdoServerVersion.Ado2020 :
                AdoApiVersion < new Version(7, 1) ? AdoServerVersion.Ado2022 :
                AdoServerVersion.Ado;
            _tracer.LogVerbose($"ADO API Version: {AdoApiVersion} (released version: {actualApiVersion.Item1}), Server: {ServerVersion}");

            // Tfs2017, Tfs2018 and Ado2019 each throw their own error code; Unknown, meaning below
            // 3.0, is not rejected here.
            if (ServerVersion == AdoServerVersion.Tfs2017)
            {
                throw new BelroDorException(ErrorCode.AZURE_DEVOPS_2017_NOT_SUPPORTED, "The Visual Studio Team Foundation Server 2017 is not supported by this version of BelroDor, please use BelroDor v3.4 or consider upgrading your server.");
            }
            if (ServerVersion == AdoServerVersion.Tfs2018)
            {
                throw new BelroDorException(ErrorCode.TFS_2018_NOT_SUPPORTED, "The Visual Studio Team Foundation Server 2018 is not supported by this version of BelroDor, please use BelroDor v3.4 or consider upgrading your server.");
            }
            if (ServerVersion == AdoServerVersion.Ado2019)
            {
                throw new BelroDorException(ErrorCode.AZURE_DEVOPS_2019_NOT_SUPPORTED, "The Azure DevOps Server 2019 is not supported by this version of BelroDor, please use BelroDor v3.4 or consider upgrading your server.");
            }
        }

        private VssConnection CreateVssConnection(string collectionUrl, VssCredentials credentials)
        {
            // Works on a clone so that installing the validation callback does not alter the
            // shared default settings.
            var vssHttpRequestSettings = VssClientHttpRequestSettings.Default.Clone();
            SetServerCertificateValidationCallback(vssHttpRequestSettings);

            IEnumerable<DelegatingHandler> handlers = Enumerable.Empty<DelegatingHandler>();
            // The diagnostic handler is added only when the "AdoHttp" diagnostic category is
            // enabled; otherwise the handler list stays empty.
            if (_tracer.IsDiagCategoryEnabled("AdoHttp"))
            {
                handlers = handlers.AddAfter(new DiagHttpHandler(_tracer));
            }

            var httpMessageHandler = CreateHttpMessageHandler(credentials, vssHttpRequestSettings);
            return new VssConnection(new Uri(collectionUrl), httpMessageHandler, handlers);
        }

        /// <summary>
        /// Client certificates are offered automatically only when the settings' certificate
        /// manager holds at least one certificate; otherwise the handler keeps its default option.
        /// </summary>
        private static VssHttpMessageHandler CreateHttpMessageHandler(VssCredentials credentials, VssClientHttpRequestSettings vssHttpRequestSettings)
        {
            var httpClientHandler = new HttpClientHandler();
            var vssHttpMessageHandler = new VssHttpMessageHandler(credentials, vssHttpRequestSettings, httpClientHandler);

            if (vssHttpRequestSettings.ClientCertificateManager != null &&
                vssHttpRequestSettings.ClientCertificateManager.ClientCertificates != null &&
                vssHttpRequestSettings.ClientCertificateManager.ClientCertificates.Count > 0)
            {
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
            }

            return vssHttpMessageHandler;
        }
        /// <summary>
        /// Picks the setter that matches the SDK's property type; the same instance method is
        /// passed either way and converted to the required delegate type.
        /// </summary>
        void SetServerCertificateValidationCallback(VssClientHttpRequestSettings vssHttpRequestSettings)
        {
            if (LegacyServerCertificateValidationCallbackSetter.IsLegacySetterNeeded(vssHttpRequestSettings))
            {
                LegacyServerCertificateValidationCallbackSetter.SetServerCertificateValidationCallback(vssHttpRequestSettings, ServerCertificateValidationCallback);
            }
            else
            {
                ServerCertificateValidationCallbackSetter.SetServerCertificateValidationCallback(vssHttpRequestSettings, ServerCertificateValidationCallback);
            }
        }

        private void InitializeSecurityProtocol()
        {
            if (_settings.SecurityProtocol != null)
            {
                try
                {
                    // ServicePointManager is process-wide, so this setting applies to every
                    // connection in the process; values the runtime refuses are rethrown as
                    // NOT_ALLOWED_SECURITY_PROTOCOL_TYPE.
                    System.Net.ServicePointManager.SecurityProtocol = _settings.SecurityProtocol.Value;
                }
                catch (Exception ex)
                {
                    throw new BelroDorException(ErrorCode.NOT_ALLOWED_SECURITY_PROTOCOL_TYPE, $"The specified security protocol type '{_settings.SecurityProtocol.Value}' is not allowed.", ex);
                }
            }
        }

        /// <summary>
        /// A certificate with no policy errors is accepted. A missing certificate or hash is
        /// rejected. A certificate with errors is accepted only when its thumbprint matches the
        /// configured ignore thumbprint, compared case-insensitively; otherwise a warning is traced
        /// and it is rejected. For example, chain errors on a certificate whose thumbprint matches
        /// the setting return true with an information trace.
        /// </summary>
        private bool ServerCertificateValidationCallback(object sender, X509Certificate? certificate,
            X509Chain? chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
                return true;

            var thumbprint = certificate?.GetCertHashString();
            if (thumbprint == null)
                return false;

            // The IsConfigurationResolved check comes first so Configuration is read only after it
            // has been resolved.
            if (_settings.IsConfigurationResolved && thumbprint.Equals(_settings.Configuration.Remote!.IgnoreCertificateErrorsForThumbprint, StringComparison.InvariantCultureIgnoreCase))
            {
                _tracer.TraceInformation($"Ignoring SSL policy error(s) '{errors}' for certificate thumbprint '{thumbprint}'. It is recommended to install trusted certificates on the operating system. See https://docs.example/belrodor-cert-error for details.");
                return true;
            }

            _tracer.TraceWarning(WarningCode.AUTHENTICATION_SSL_POLICY_ERROR,
                $"SSL policy error(s) '{errors}' found for certificate thumbprint '{thumbprint}'. Install trusted certificates on the operating system or configure BelroDor to ignore the error for this certificate. See https://docs.example/belrodor-cert-error for details.");

            return false;
        }

        /// <summary>
        /// Asks the work item tracking client for the resource location of the work item area; its
        /// released and maximum versions are returned as Item1 and Item2, or null when the server
        /// reports no such location.
        /// </summary>
        internal Tuple<Version, Version>? GetApiVersion()
        {
            var locationClient = _vssConnection!.GetClient<WorkItemTrackingHttpClient>();

            var location = locationClient.GetResourceLocation(VssHttpClientBaseExtensions.GetWorkItemLocationId);
            if (location != null)
            {
                return Tuple.Create(location.ReleasedVersion, location.MaxVersion);
            }

            _tracer.LogVerbose("Unable to detect Azure DevOps API version.");
            return null;
        }

        private void Authenticate()
        {
            try
            {
                // Wait blocks the constructor until the connection completes and wraps failures in
                // an AggregateException, which the catch below flattens.
                _vssConnection!.ConnectAsync().Wait();

                // Test connection - this may fail with exception (also wrapped into AggregateException) with InvalidOperationException if secure connection is required
                var projectClient = _vssConnection.GetClient<ProjectHttpClient>();
                projectClient.GetProject(_settings.RemoteProjectName!).Wait();
            }
            catch (Exception ex)
            {
                // Errors that IsNormalError accepts become AUTHENTICATION_FAILED. An
                // InvalidOperationException on a non-https URL becomes UNSECURE_CONNECTION. Any
                // other exception is rethrown unchanged with its original stack.
                if (ex.IsNormalError())
                    throw new BelroDorException(ErrorCode.AUTHENTICATION_FAILED, "Unable to authenticate to the Azure DevOps server. This can be caused by wrong credentials, insufficient permissions or missing Personal Access Token scope. See https://docs.example/belrodor-auth for details.", ex.FlattenAggregateException());
                if (ex.FlattenAggregateException() is InvalidOperationException && _vssConnection!.Uri.Scheme != "https")
                {
                    throw new BelroDorException(ErrorCode.UNSECURE_CONNECTION, "The configured authentication type requires a secure connection (https).", ex.FlattenAggregateException());
                }
                throw;
            }
        }

        private VssCredentials GetCredentials()
        {
            // Resetting here keeps the flag tied to the credentials being built now.
            _wasInteractiveCredentialsProviderUsed = false;
            return GetCredentialsInternal(_settings.Authentication);
        }

        /// <summary>
        /// Case order matters: the guarded user-name case, which gives NTLM for servers that are
        /// not the cloud service, must come before the unguarded one, which sends basic credentials
        /// to the cloud service.
        /// </summary>
        private VssCredentials GetCredentialsInternal(AuthenticationSettings authenticationSettings)
        {
            switch (authenticationSettings)
            {
                case NoAuthenticationSettings:
                    throw new BelroDorException(ErrorCode.REMOTE_CREDENTIALS_NOT_SPECIFIED,
                        "The current configuration does not contain authentication settings and therefore does not allow to use remote services");

                case InteractiveAuthenticationSettings:
                    if (_interactiveCredentialsProvider == null)
                    {
                        throw new BelroDorException(ErrorCode.INTERACTIVE_LOGIN_NOT_SUPPORTED, "Interactive login is only supported on Windows using the .NET Console App (using the BelroDor.AzureDevOps.Console package). Please specify user name or PAT with the '--user' option.");
                    }
                    _tracer.LogVerbose("Authenticating using interactive authentication...");

                    _wasInteractiveCredentialsProviderUsed = true;

                    // The provider returns either ready credentials or replacement settings; when
                    // it returns settings, the method re-enters this switch with them. For
                    // example, returned PAT settings go through the PAT branch, and the
                    // interactive flag stays true.
                    var (useCredentials, newAuthenticationSettings) = _interactiveCredentialsProvider.GetCredentials(_settings);

                    return useCredentials ?? GetCredentialsInternal(newAuthenticationSettings);

                case PatSettings patSettings:
                    _tracer.LogVerbose("Authenticating using personal access token (PAT)...");

                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "pat");

                    // The token is sent as HTTP basic credentials paired with the configured user
                    // name.
                    return new VssBasicCredential(patSettings.User, patSettings.PAT);

                case UserNamePasswordSettings userNamePasswordSettings when !_settings.IsAdoCloudService:
                    _tracer.LogVerbose($"Authenticating using NTLM authentication for user '{userNamePasswordSettings.User}'...");

                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "ntlm");

                    return new VssCredentials(new WindowsCredential(new System.Net.NetworkCredential(userNamePasswordSettings.User, userNamePasswordSettings.Password)));

                case UserNamePasswordSettings userNamePasswordSettings:
                    _tracer.LogVerbose($"Authenticating using user name & password for user '{userNamePasswordSettings.User}'...");

                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "up");

                    return new VssBasicCredential(userNamePasswordSettings.User, userNamePasswordSettings.Password);

                case ServicePrincipalSettings servicePrincipalSettings:
                    var authType = servicePrincipalSettings.UsesCertificate ? "Certificate" : "Client Secret";
                    _tracer.LogVerbose($"Authenticating using Service Principal, AppId: {servicePrincipalSettings.ApplicationId} ({authType})...");

                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "serv_princip");

                    return GetServicePrincipalCredential(servicePrincipalSettings);
                default:
                    throw new BelroDorException(ErrorCode.UNSUPPORTED_AUTHENTICATION_METHOD, $"The configured authentication method {authenticationSettings.AuthenticationMethod} is not supported.");
            }
        }

        /// <summary>
        /// Builds an Azure.Identity credential from either a certificate or a client secret,
        /// fetches one access token synchronously and wraps it as a Bearer token for the
        /// connection.
        /// </summary>
        private VssCredentials GetServicePrincipalCredential(ServicePrincipalSettings servicePrincipalSettings)
        {
            Azure.Core.TokenCredential tokenCredential;
            if (servicePrincipalSettings.UsesCertificate)
            {
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The first certificate in the current user's personal store whose thumbprint
                // matches, ignoring case, is used; if none matches, CERTIFICATE_NOT_FOUND_IN_STORE
                // is thrown.
                var certificate = store.Certificates
                    .OfType<X509Certificate2>()
                    .FirstOrDefault(cert => servicePrincipalSettings.CertificateThumbprint!.Equals(cert.Thumbprint, StringComparison.InvariantCultureIgnoreCase));
                if (certificate == null)
                {
                    throw new BelroDorException(ErrorCode.CERTIFICATE_NOT_FOUND_IN_STORE,
                        $"Unable to find an X.509 certificate in the certificate store '{store.Location} / {store.Name}' with the specified thumbprint '{servicePrincipalSettings.CertificateThumbprint}'.");
                }
                tokenCredential = new Azure.Identity.ClientCertificateCredential(servicePrincipalSettings.TenantId,
                    servicePrincipalSettings.ApplicationId, certificate);
            }
            else
            {
                tokenCredential = new Azure.Identity.ClientSecretCredential(servicePrincipalSettings.TenantId,
                    servicePrincipalSettings.ApplicationId, servicePrincipalSettings.ClientSecret);
            }

            // https://dev.azure.com/{organization_name}/_settings/organizationAad (tenant Id + publisher ID)
            // | Publisher | Display Name ------ | Application (client) ID |
            // | Microsoft | Azure DevOps        | 499b84ac-1321-427f-aa17-267ca6975798|
            var scopes = new string[] { "499b84ac-1321-427f-aa17-267ca6975798" + "/.default" };
            // The scope is the constant resource ID followed by "/.default", which requests the
            // permissions configured for that resource.
            var context = new Azure.Core.TokenRequestContext(scopes);
            // Result blocks until the token arrives; a token failure surfaces here during
            // construction, wrapped in an AggregateException.
            Azure.Core.AccessToken accessToken = tokenCredential.GetTokenAsync(context, CancellationToken.None).Result;

            return new VssAadCredential(new VssAadToken(scheme: "Bearer", token: accessToken.Token));
        }

        private void InitializeInteractiveAuthentication()
        {
            // Resolved from the container on every construction, before the authentication type is
            // known.
            _interactiveCredentialsProvider = _objectContainer.Resolve<ConsoleInteractiveCredentialsProvider>();
        }

        /// <summary>
        /// A second call finds IsConnected false and does nothing, so repeated disposal is
        /// harmless.
        /// </summary>
        public virtual void Dispose()
        {
            if (IsConnected)
            {
                _vssConnection!.Disconnect();
                _vssConnection = null;
            }
        }
    }
}
