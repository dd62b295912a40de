/*
 * Builds the HTTP connection to a Jira server and the matching JiraApi that sends requests through
 * it. Create sets the base address to the server URL plus "rest/api/{version}/", picks an
 * Authorization header from the sync settings and version, and asks for JSON replies. The private
 * constructor then chooses the JiraApi subclass. ProjectId stays unset until SetProjectId is
 * called, and reading it before then throws.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using BelroDor.Integration.Authentication;
using BelroDor.Integration.RestApiServices;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.Jira.RestApi
{
    public class JiraApiConnection : RestApiConnection, IJiraApiConnection
    {
        public static JiraApiConnection Create(IBelroDorTracer tracer, SyncSettings settings, int apiVersion)
        {
            var httpClient = new HttpClient();

            // Standard Uri resolution keeps the last path segment of the server URL only when it
            // ends in "/". For example, ".../jira/" resolves to ".../jira/rest/api/2/".
            httpClient.BaseAddress = new Uri(new Uri(settings.RemoteServerUrl), $"rest/api/{apiVersion}/");
            httpClient.DefaultRequestHeaders.Authorization = GetAuthorizationHeader(settings, apiVersion);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            return new JiraApiConnection(httpClient, tracer, apiVersion);
        }

        internal static AuthenticationHeaderValue GetAuthorizationHeader(SyncSettings settings, int apiVersion)
        {
            switch (settings.Authentication)
            {
                // Case order matters. A PAT with version 2 (below 3) is sent as a Bearer token.
                // Any other PAT falls through to the next case, which sends Basic user:PAT.
                case PatSettings pat when apiVersion < 3:
                {
                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "pat");
                    return new AuthenticationHeaderValue("Bearer", pat.PAT);
                }

                case PatSettings pat:
                {
                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "pat");
                    return new AuthenticationHeaderValue("Basic", GetEncodedCredentials(pat.User, pat.PAT));
                }

                case UserNamePasswordSettings up:
                    TelemetryServiceEvents.TrackAuthenticationType(TelemetryService.Instance, "up");
                    return new AuthenticationHeaderValue("Basic", GetEncodedCredentials(up.User, up.Password));

                default:
                    // Any other authentication settings type is rejected before a client is
                    // returned.
                    throw new BelroDorException(ErrorCode.IncompatibleSettings, $"The configured authentication method {settings.Authentication.AuthenticationMethod} is not supported.");
            }
        }

        private static string GetEncodedCredentials(string userName, string password)
        {
            // Basic credentials are "user:password", UTF-8 encoded and then Base64 encoded.
            string credentials = userName + ":" + password;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(credentials);
            return System.Convert.ToBase64String(bytes);
        }

        protected override string DiagCategory => "JiraHttp";

        /// <summary>
        /// Null until SetProjectId runs; the ProjectId getter uses this to detect use before
        /// initialization.
        /// </summary>
        private string _projectId;

        public JiraApi Api { get; }
        public int ApiVersion => Api.ApiVersion;
        public string ProjectId
        {
            get
            {
                if (_projectId == null)
                    throw new InvalidOperationException("Jira API is not initialized!");
                return _projectId;
            }
        }

        private JiraApiConnection(HttpClient httpClient, IBelroDorTracer tracer, int apiVersion) : base(httpClient, tracer)
        {
            // Only version 2 gets JiraApiV2; any other number, not just 3, gets JiraApiV3.
            Api = apiVersion == 2 ? (JiraApi)new JiraApiV2(this) : new JiraApiV3(this);
        }

        public void SetProjectId(string projectId)
        {
            _projectId = projectId;
        }
    }
}
