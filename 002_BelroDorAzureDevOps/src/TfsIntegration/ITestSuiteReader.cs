/*
 * Read view of a test suite: identifiers, title, case count, optional requirement id, and its test
 * points and assigned configurations.
 */
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.TfsIntegration;

public interface ITestSuiteReader
{
    BelroDor.AzureDevOps.Synchronization.TestSuiteIdentifier Id { get; }

    int TestPlanId { get; }

    string Title { get; }

    int TestCaseCount { get; }

    int? RequirementId { get; }

    /// <summary>
    /// Test points are fetched for one run configuration.
    /// </summary>
    TestPointDetails[] GetTestPoints(BelroDor.AzureDevOps.TfsIntegration.TypedWrappers.TestRunConfiguration configuration);

    TestConfigurationReference[] GetAssignedConfigurations();
}
