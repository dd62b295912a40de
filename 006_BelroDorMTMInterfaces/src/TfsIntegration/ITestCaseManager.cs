/*
 * Creates test cases and static test suites, finds a suite by title, or opens either by id,
 * returning synchronizers.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public interface ITestCaseManager
    {
        IStaticTestSuiteSynchronizer CreateStaticTestSuite(string testSuite);
        ITestCaseSynchronizer Create();
        IStaticTestSuiteSynchronizer FindStaticTestSuite(string testSuiteTitle);
        IStaticTestSuiteSynchronizer OpenStaticTestSuite(int id);
        ITestCaseSynchronizer Open(int testCaseId);
    }
}
