/*
 * Turns the remote configuration into an AuthenticationSettings object that says how to
 * authenticate. GetAuthenticationMethodSettings picks the configured method, or infers one when it
 * is Default. The private helpers read user, password, tenant and thumbprint through extractValue,
 * which expands environment variables, resolves placeholders and treats empty results as missing.
 * A missing required value raises a configuration exception, while a missing password may instead
 * be read interactively through the password helper. Telemetry records when a password is prompted
 * for or comes from expansion.
 */
using System;
using BelroDor.Configuration;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Telemetry;
using BelroDor.Tracing;

namespace BelroDor.Integration.Authentication
{
    public class AuthenticationServices
    {
        private readonly IPasswordHelper _passwordHelper;
        private readonly IValuePlaceholderResolver _valuePlaceholderResolver;

        public AuthenticationServices(IPasswordHelper _passwordHelper, IValuePlaceholderResolver _valuePlaceholderResolver)
        {
            this._passwordHelper = _passwordHelper;
            this._valuePlaceholderResolver = _valuePlaceholderResolver;
        }

        /// <summary>
        /// Treats any string of 40 or more characters as a personal access token; null is never
        /// one.
        /// </summary>
        public static bool IsPAT(string value)
        {
            return value != null && value.Length >= 40;
        }

        private string ReadPassword(BelroDorConfiguration configuration, string user, string? passwordLabel = null, string? userLabel = null)
        {
            // Recorded before prompting, so each interactive password read is counted.
            TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "interact_cons_pw");

            if (passwordLabel == null)
            {
                // For Azure DevOps the prompt mentions an API token as well as a password.
                passwordLabel = configuration.Product == BelroDorProduct.AzureDevOps ? "API token or password" : "Password";
            }

            if (userLabel == null)
            {
                userLabel = "user";
            }

            // Produces a prompt such as: Password for user 'builder'.
            var password = _passwordHelper.ReadPassword($"{passwordLabel} for {userLabel} '{user}'");
            return password;
        }

        /// <summary>
        /// Returns the authentication settings based of the previously initialized configuration object.
        /// </summary>
        public AuthenticationSettings GetAuthenticationMethodSettings(
            BelroDorConfiguration configuration,
            BelroDorSettings settings,
            bool requiresAuthentication)
        {
            // When the caller needs no authentication, the remote configuration is not read at
            // all.
            if (!requiresAuthentication)
            {
                return new NoAuthenticationSettings();
            }

            // The cast throws if the remote configuration is of another type.
            var remoteConfig = (KnownRemoteConfiguration)configuration.Remote;
            // An unset method is treated as Default, which is resolved by inference further down.
            var authenticationMethod = remoteConfig.AuthenticationMethod ?? "Default";

            // Named methods are matched with AuthenticationMethod.Equals, and only values that
            // match none of them reach the switch.
            if (AuthenticationMethod.Equals(authenticationMethod, "NoAuthentication"))
            {
                return new NoAuthenticationSettings();
            }
            if (AuthenticationMethod.Equals(authenticationMethod, "Interactive"))
            {
                return new InteractiveAuthenticationSettings();
            }
            if (AuthenticationMethod.Equals(authenticationMethod, "UserNamePassword"))
            {
                return new UserNamePasswordSettings(
                    user: GetRequiredUser(remoteConfig, settings, authenticationMethod),
                    password: GetOrReadPassword(configuration, remoteConfig, settings));
            }
            if (AuthenticationMethod.Equals(authenticationMethod, "PAT"))
            {
                return new PatSettings(
                    pat: GetPAT(remoteConfig, settings, authenticationMethod),
                    optionalUser: GetPATUser(remoteConfig, settings));
            }
            if (AuthenticationMethod.Equals(authenticationMethod, "ServicePrincipal"))
            {
                // A configured thumbprint selects certificate authentication. Otherwise a client
                // secret is used, and if none is configured it is prompted for with the
                // Application ID and Client Secret labels.
                var certificateThumbprint = GetCertificateThumbprint(remoteConfig, settings);
                var appIdErrorMessage = "For Service Principal authentication method, the Application ID (Client ID) has to be specified using the 'remote/user' configuration setting or with the '--user' command line option.";
                if (certificateThumbprint != null)
                {
                    return ServicePrincipalSettings.FromCertificateThumbprint(
                        tenantId: GetTenantId(remoteConfig, settings, authenticationMethod),
                        appId: GetRequiredUser(remoteConfig, settings, authenticationMethod, appIdErrorMessage),
                        certificateThumbprint: certificateThumbprint);
                }
                return ServicePrincipalSettings.FromClientSecret(
                    tenantId: GetTenantId(remoteConfig, settings, authenticationMethod),
                    appId: GetRequiredUser(remoteConfig, settings, authenticationMethod, appIdErrorMessage),
                    clientSecret: GetOrReadPassword(configuration, remoteConfig, settings, userLabel: "Application ID", passwordLabel: "Client Secret"));
            }

            // The switch compares exactly, so Default is the only value it accepts; anything else
            // is an invalid method.
            switch (authenticationMethod)
            {
                case "Default":
                    var user = GetUser(remoteConfig, settings);
                    var password = GetPassword(remoteConfig, settings);

                    // Default inference works as follows: a user of "?" or no credentials at all
                    // means interactive; a value of 40 or more characters in either field means
                    // PAT; anything else means user name and password, with a prompt if the
                    // password is absent.
                    if (user == "?" || (user == null && password == null))
                    {
                        return new InteractiveAuthenticationSettings();
                    }
                    if (IsPAT(user) || IsPAT(password))
                    {
                        return new PatSettings(
                            pat: GetPAT(remoteConfig, settings, authenticationMethod),
                            optionalUser: GetPATUser(remoteConfig, settings));
                    }
                    return new UserNamePasswordSettings(
                        user: GetRequiredUser(remoteConfig, settings, authenticationMethod),
                        password: GetOrReadPassword(configuration, remoteConfig, settings, password));
                default:
                    throw new BelroDorConfigurationException(
                        ConfigErrorCode.INVALID_AUTHENTICATION_METHOD,
                        $"The provided authentication method '{authenticationMethod}' is invalid.");
            }
        }

        private string extractValue(string value, BelroDorSettings settings)
        {
            if (value == null)
            {
                return null;
            }
            // Environment variables are expanded only when a % appears, e.g. %PAT_TOKEN% becomes
            // that variable's value.
            if (value.Contains("%"))
            {
                value = Environment.ExpandEnvironmentVariables(value);
            }

            // Placeholder resolution runs after expansion. A result that is null, empty or not a
            // string counts as unset, so empty settings behave like missing ones.
            if (_valuePlaceholderResolver.ResolveGenericPlaceholders(settings, value) is string resolvedValue && !string.IsNullOrEmpty(resolvedValue))
            {
                return resolvedValue;
            }

            return null;
        }

        private string GetUser(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings)
        {
            return extractValue(remoteConfig.User, settings);
        }

        /// <summary>
        /// A given errorMessage replaces the default text, as the service principal path does to
        /// mention the Application ID.
        /// </summary>
        private string GetRequiredUser(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings, string authenticationMethod, string? errorMessage = null) 
        {
            var user = this.GetUser(remoteConfig, settings);
            if (user == null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.INVALID_USER, errorMessage ??
                    $"For '{authenticationMethod}' authentication method, the 'remote/user' configuration setting has to be specified or provided with the '--user' command line option. In order to show an interactive prompt for the user name use the 'Interactive' value for 'remote/authenticationMethod' or do not set this value.");
            }

            return user;
        }

        private string GetPassword(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings)
        {
            var password = extractValue(remoteConfig.Password, settings);
            // A value that differs from the raw setting came from expansion or placeholders, which
            // telemetry tracks as env.
            if (password != null && password != remoteConfig.Password)
            {
                TelemetryServiceEvents.TrackAuthenticationMode(TelemetryService.Instance, "env");
            }
            return password;
        }

        private string GetOrReadPassword(
            BelroDorConfiguration configuration,
            KnownRemoteConfiguration remoteConfig,
            BelroDorSettings settings,
            string? password = null,
            string? passwordLabel = null,
            string? userLabel = null)
        {
            // Tried in order: the explicit argument, then the configured password, then an
            // interactive prompt naming the resolved user, which may be null.
            password = password ??
                this.GetPassword(remoteConfig, settings) ??
                this.ReadPassword(configuration, this.GetUser(remoteConfig, settings), passwordLabel, userLabel);
            return password;
        }

        private string? GetPATUser(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings)
        {
            // A user accompanies a PAT only when a password is also set; with a single value, that
            // value is the token itself.
            if (GetPassword(remoteConfig, settings) == null)
            {
                return null;
            }
            return this.GetUser(remoteConfig, settings);
        }


        private string GetPAT(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings, string authenticationMethod)
        {
            var user = this.GetUser(remoteConfig, settings);
            var password = this.GetPassword(remoteConfig, settings);
            if (user == null && password == null)
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.NO_PAT, $"For '{authenticationMethod}' authentication method, the personal access token " +
                    $"(PAT) has to be specified with 'remote/password' or 'remote/user' configuration setting has to be specified or provided with the '--password' or the '--user' command line option.");
            }
            // The password wins over the user as the token: user 'x' with password 'tok' yields
            // 'tok', and with only a user, the user is the token.
            var pat = password ?? user;
            return pat;
        }

        private string GetTenantId(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings, string authenticationMethod)
        {
            // The tenant ID is required; a missing or empty value throws NO_TENANT_ID.
            return extractValue(remoteConfig.TenantId, settings)
                ?? throw new BelroDorConfigurationException(ConfigErrorCode.NO_TENANT_ID, 
                    $"For '{authenticationMethod}' authentication method, the 'remote/tenantId' configuration setting has to be specified.");
        }
        private string? GetCertificateThumbprint(KnownRemoteConfiguration remoteConfig, BelroDorSettings settings)
        {
            return extractValue(remoteConfig.AuthenticationCertificateThumbprint, settings);
        }
    }
}
