/*
 * Read-only view of a test suite: ids, title, case count, a nullable requirement id, and the test
 * points for a run configuration.
 */
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITestSuiteReader
    {
        int Id { get; }
        int TestPlanId { get; }
        string Title { get; }
        int TestCaseCount { get; }
        int? RequirementId { get; }

        TestPointDetails[] GetTestPoints(TestRunConfiguration configuration);
    }
}
