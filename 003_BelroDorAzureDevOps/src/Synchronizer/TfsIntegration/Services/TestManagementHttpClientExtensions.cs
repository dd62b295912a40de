/*
 * Unwraps an ITestManagementHttpClient to the SDK's TestManagementHttpClient for calls the
 * interface does not offer. Only a TfsTestManagementHttpClient can be unwrapped; any other
 * implementation makes the call throw InvalidOperationException.
 */
using System;
using Microsoft.TeamFoundation.TestManagement.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public static class TestManagementHttpClientExtensions
    {
        public static TestManagementHttpClient AsNative(this ITestManagementHttpClient testManagementHttpClient)
        {
            if (testManagementHttpClient is TfsTestManagementHttpClient tfsTestManagementHttpClient)
            {
                return tfsTestManagementHttpClient.AsNative();
            }
            else
            {
                throw new InvalidOperationException("Real Azure DevOps connection required");
            }
        }
    }
}
