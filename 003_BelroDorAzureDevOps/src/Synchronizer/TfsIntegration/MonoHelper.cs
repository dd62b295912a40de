using System;
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public static class MonoHelper
    {
        /// <summary>
        /// Installs a process-wide certificate validation callback, only when running on Mono; it
        /// affects every later HTTPS request in the process.
        /// </summary>
        public static void Initialize()
        {
            // On the .NET Framework runtime the default certificate validation is kept unchanged.
            if (!IsRunningOnMono())
                return;

            //see https://stackoverflow.com/questions/4926676/mono-webrequest-fails-with-https
            //recipe from http://www.mono-project.com/docs/faq/security/
            System.Net.ServicePointManager.ServerCertificateValidationCallback = MyRemoteCertificateValidationCallback;
        }

        /// <summary>
        /// Removes Basic from the process-wide authentication modules on Mono so the NTLM
        /// negotiation is not preceded by a Basic attempt that then fails.
        /// </summary>
        public static void FixAuthenticationModes(BelroDorTracer tracer)
        {
            if (!IsRunningOnMono())
                return;

            // Basic authentication was successfully negotiated with the remote endpoint, but then an HTTP response indicated that NTLM authentication was required.
            // After the request body was sent, the Negotiate authentication protocol was used to request NTLM authentication, but an HTTP error occurred, and NTLM authentication could not be completed.
            //more details here: https://stackoverflow.com/questions/1424985/os-x-mono-and-ntlm-authentication

            tracer.LogDebug("NTLM Authentication detected, remove Basic");
            // Global and irreversible for the process: no later request can use Basic
            // authentication after this call.
            System.Net.AuthenticationManager.Unregister("Basic");
        }

        /// <summary>
        /// Mono exposes the Mono.Runtime type; its absence means another runtime.
        /// </summary>
        public static bool IsRunningOnMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        //see http://stackoverflow.com/questions/4926676/mono-webrequest-fails-with-https
        //recipe from http://www.mono-project.com/docs/faq/security/
        public static bool MyRemoteCertificateValidationCallback(System.Object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // A missing certificate or a host name mismatch is never accepted.
            if ((sslPolicyErrors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch | System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)) != System.Net.Security.SslPolicyErrors.None)
                return false;

            // Starts accepted; it becomes false only if a rebuild of the chain fails.
            bool isOk = true;
            // If there are errors in the certificate chain,
            // look at each error to determine the cause.
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None) {
                // Chain entries whose only problem is an unknown revocation status are tolerated;
                // every other status triggers a stricter online rebuild.
                for (int i = 0; i < chain.ChainStatus.Length; i++) {
                    if (chain.ChainStatus[i].Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.RevocationStatusUnknown) {
                        chain.ChainPolicy.RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.EntireChain;
                        chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
                        // One minute timeout for fetching revocation data online.
                        chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan (0, 1, 0);
                        chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.NoFlag;
                        // The cast assumes the certificate passed in is an X509Certificate2;
                        // otherwise it throws.
                        bool chainIsValid = chain.Build((System.Security.Cryptography.X509Certificates.X509Certificate2)certificate);
                        if (!chainIsValid)
                        {
                            isOk = false;
                            break;
                        }
                    }
                }
            }
            // Also true when there were no policy errors at all.
            return isOk;
        }
    }
}
