/*
 * Wraps an Azure DevOps TestPlan's numeric Id into an identifier marked as belonging to an
 * existing plan.
 */
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.Synchronization;

namespace BelroDor.Integration.AzureDevOps.TestPlans
{
    internal static class AdoTestPlanExtensions
    {
        public static TestPlanIdentifier Identifier(this TestPlan testPlan)
        {
            return TestPlanIdentifier.CreateExisting(testPlan.Id);
        }
    }
}
