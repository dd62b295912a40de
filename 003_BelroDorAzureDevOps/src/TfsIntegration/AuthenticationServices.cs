/*
 * Treats credentials as a personal access token when the user name or password, after environment
 * variable expansion, is at least 40 characters long.
 */
using System;

namespace BelroDor.AzureDevOps.TfsIntegration
{
    static class AuthenticationServices
    {
        public static bool GetIsPATAuthentication(string userName, string password = null)
        {
            const int minPATSizeChars = 40;

            return (userName != null && Environment.ExpandEnvironmentVariables(userName).Length >= minPATSizeChars)
                   || (password != null && Environment.ExpandEnvironmentVariables(password).Length >= minPATSizeChars);
        }
    }
}
