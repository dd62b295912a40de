/*
 * Returns the underlying TestManagementHttpClient when the interface instance is the
 * AdoTestManagementHttpClient wrapper. Any other implementation throws InvalidOperationException.
 */
using System;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public static class TestManagementHttpClientExtensions
    {
        public static TestManagementHttpClient AsNative(this ITestManagementHttpClient testManagementHttpClient)
        {
            if (testManagementHttpClient is AdoTestManagementHttpClient adotestManagementHttpClient)
                return adotestManagementHttpClient.AsNative();

            throw new InvalidOperationException("Real Azure DevOps connection required");
        }

    }
}
