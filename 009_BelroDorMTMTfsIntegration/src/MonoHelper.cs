/*
 * Adjusts .NET networking only when the process runs on Mono, and leaves other runtimes untouched.
 * Mono is detected by whether the Mono.Runtime type can be resolved. Initialize installs a
 * process-wide server certificate validation callback, and FixAuthenticationModes removes the
 * Basic authentication module.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.TfsIntegration
{
    internal static class MonoHelper
    {
        public static void Initialize()
        {
            if (!IsRunningOnMono())
                return;

            //prepare certificate validation (for run on mono)
            ServicePointManager.ServerCertificateValidationCallback = MyRemoteCertificateValidationCallback;
        }

        public static void FixAuthenticationModes(SyncSettings syncSettings)
        {
            if (!IsRunningOnMono())
                return;

            syncSettings.OutputWriter.WriteLine("NTLM Authentication detected, remove Basic");

            //fix authentication mode issue
            AuthenticationManager.Unregister("Basic");
        }

        public static bool IsRunningOnMono()
        {
            // Type.GetType returns null for an unknown type name instead of throwing, so this is
            // simply false outside Mono.
            return Type.GetType("Mono.Runtime") != null;
        }

        public static bool MyRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            bool isOk = true;
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                // A name mismatch or a missing certificate is rejected at once, without any chain
                // rebuild.
                if ((sslPolicyErrors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0)
                    return false;

                // Each chain status other than RevocationStatusUnknown triggers a rebuild with
                // online revocation checks over the whole chain and a one-minute retrieval
                // timeout. The first failed rebuild rejects the certificate. If only
                // RevocationStatusUnknown entries exist, the certificate is accepted.
                for (var i = 0; i < chain.ChainStatus.Length; i++)
                {
                    if (chain.ChainStatus[i].Status == X509ChainStatusFlags.RevocationStatusUnknown)
                        continue;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    bool chainIsValid = chain.Build((X509Certificate2)certificate);
                    if (chainIsValid)
                        continue;
                    isOk = false;
                    break;
                }
            }
            return isOk;
        }
    }
}
