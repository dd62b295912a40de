/*
 * Returns the underlying TestPlanHttpClient when the interface instance is the
 * AdoTestPlanHttpClient wrapper. Any other implementation throws InvalidOperationException.
 */
using System;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public static class TestPlanHttpClientExtensions
    {
        public static TestPlanHttpClient AsNative(this ITestPlanHttpClient testPlanHttpClient)
        {
            if (testPlanHttpClient is AdoTestPlanHttpClient adoTestPlanHttpClient)
                return adoTestPlanHttpClient.AsNative();

            throw new InvalidOperationException("Real Azure DevOps connection required");
        }

    }
}
