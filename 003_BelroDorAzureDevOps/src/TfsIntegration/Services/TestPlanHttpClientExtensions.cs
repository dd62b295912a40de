/*
 * Unwraps an ITestPlanHttpClient into the library's TestPlanHttpClient when it is a
 * TfsTestPlanHttpClient; any other implementation throws InvalidOperationException.
 */
using System;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public static class TestPlanHttpClientExtensions
    {

        public static TestPlanHttpClient AsNative(this ITestPlanHttpClient testPlanHttpClient)
        {
            if (testPlanHttpClient is TfsTestPlanHttpClient client)
            {
                return client.AsNative();
            }

            throw new System.InvalidOperationException("Real Azure DevOps connection required");
        }
    }
}
