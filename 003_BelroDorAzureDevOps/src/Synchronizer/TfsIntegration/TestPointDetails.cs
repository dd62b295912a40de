/*
 * Plain data for one test point: its point, suite and test case ids, plus the test case revision
 * and title.
 */
namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public class TestPointDetails
    {
        public int PointId { get; set; }

        public int TestSuiteId { get; set; }

        public int TestCaseId { get; set; }

        public int TestCaseRevision { get; set; }

        public string TestCaseTitle { get; set; }
    }
}
