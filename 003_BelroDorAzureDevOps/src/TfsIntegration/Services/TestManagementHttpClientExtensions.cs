/*
 * Unwraps an ITestManagementHttpClient into the library's TestManagementHttpClient when it is a
 * TfsTestManagementHttpClient; any other implementation makes it throw InvalidOperationException.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public static class TestManagementHttpClientExtensions
    {
        public static TestManagementHttpClient AsNative(this ITestManagementHttpClient testManagementHttpClient)
        {
            if (testManagementHttpClient is TfsTestManagementHttpClient client)
            {
                return client.AsNative();
            }

            throw new System.InvalidOperationException("Real Azure DevOps connection required");
        }
    }
}
