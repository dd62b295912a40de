/*
 * Defines the result types of authentication setup; each type fixes its method name and stores
 * credentials in the shared User and Password slots. Subclasses rename those slots: PatSettings
 * exposes Password as PAT, and ServicePrincipalSettings exposes User as ApplicationId and Password
 * as ClientSecret. Entra ID settings add a tenant, and service principal settings are built only
 * through factories that set either a client secret or a certificate thumbprint.
 */
namespace BelroDor.Integration.Authentication
{
    public abstract class AuthenticationSettings
    {
        /// <summary>
        /// Password holds whichever secret the subclass uses; both User and Password may be null,
        /// as for interactive and no authentication.
        /// </summary>
        protected AuthenticationSettings(string authenticationMethod, string? user, string? password)
        {
            this.AuthenticationMethod = authenticationMethod;
            this.User = user;
            this.Password = password;
        }

        public string AuthenticationMethod { get; }
        public string? User { get; }
        public string? Password { get; }
    }

    public class InteractiveAuthenticationSettings : AuthenticationSettings
    {
        public InteractiveAuthenticationSettings() : base("Interactive", null, null) { }
    }

    public abstract class MicrosoftEntraIdSettings : AuthenticationSettings
    {
        protected MicrosoftEntraIdSettings(string authenticationMethod, string tenantId, string? user, string? password) : base(authenticationMethod, user, password)
        {
            this.TenantId = tenantId;
        }

        public string TenantId { get; }
    }

    public class NoAuthenticationSettings : AuthenticationSettings
    {
        public NoAuthenticationSettings() : base("NoAuthentication", null, null) { }
    }

    public class PatSettings : AuthenticationSettings
    {
        /// <summary>
        /// The optional user goes to User and the token goes to Password.
        /// </summary>
        public PatSettings(string pat, string? optionalUser = null) : base("PAT", optionalUser, pat) { }

        /// <summary>
        /// Reads Password, which is filled from the constructor's pat argument.
        /// </summary>
        public string PAT => Password!;
    }

    public class ServicePrincipalSettings : MicrosoftEntraIdSettings
    {
        private ServicePrincipalSettings(string tenantId, string appId, string? clientSecret, string? certificateThumbprint) : base("ServicePrincipal", tenantId, appId, clientSecret)
        {
            this.CertificateThumbprint = certificateThumbprint;
        }

        public string ApplicationId => this.User!;

        /// <summary>
        /// UsesClientSecret is just the negation, so a principal without a thumbprint counts as
        /// secret-based even if its secret is null.
        /// </summary>
        public bool UsesCertificate => this.CertificateThumbprint != null;
        public bool UsesClientSecret => !this.UsesCertificate;

        public string? ClientSecret => Password;
        public string? CertificateThumbprint { get; }

        public static ServicePrincipalSettings FromClientSecret(string tenantId, string appId, string clientSecret)
        {
            return new ServicePrincipalSettings(tenantId, appId, clientSecret, null);
        }

        public static ServicePrincipalSettings FromCertificateThumbprint(string tenantId, string appId, string certificateThumbprint)
        {
            return new ServicePrincipalSettings(tenantId, appId, null, certificateThumbprint);
        }
    }

    public class UserNamePasswordSettings : AuthenticationSettings
    {
        public UserNamePasswordSettings(string user, string password) : base("UserNamePassword", user, password) { }
    }
}
