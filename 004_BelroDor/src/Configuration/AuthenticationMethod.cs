/*
 * Lists the accepted authentication method names as string constants and compares a configured
 * value with one of them, ignoring case, so "pat" matches PAT.
 */
using System;

namespace BelroDor.Configuration
{
    public static class AuthenticationMethod
    {
        public const string Default = "Default";
        public const string NoAuthentication = "NoAuthentication";
        public const string Interactive = "Interactive";
        public const string UserNamePassword = "UserNamePassword";
        public const string PAT = "PAT";
        public const string ServicePrincipal = "ServicePrincipal";

        /// <summary>
        /// The first argument must not be null, because Equals is called on it.
        /// </summary>
        public static bool Equals(string method, string expectedMethod)
        {
            return method.Equals(expectedMethod, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
