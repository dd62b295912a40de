/*
 * Unwraps an ITestPlanHttpClient to the SDK's TestPlanHttpClient for direct SDK calls. Only a
 * TfsTestPlanHttpClient instance can be unwrapped; any other implementation makes the call throw
 * InvalidOperationException.
 */
using System;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public static class TestPlanHttpClientExtensions
    {
        public static TestPlanHttpClient AsNative(this ITestPlanHttpClient testPlanHttpClient)
        {
            if (testPlanHttpClient is TfsTestPlanHttpClient tfsTestPlanHttpClient)
            {
                return tfsTestPlanHttpClient.AsNative();
            }
            else
            {
                throw new InvalidOperationException("Real Azure DevOps connection required");
            }
        }
    }
}
