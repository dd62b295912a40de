using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    /// <summary>
    /// Remaining-test-case policy that takes every test case not matched by a synchronized scenario
    /// out of the static suite.
    /// </summary>
    public class RemoveRemainingTestCasesSynchronization : ITestSuiteRemainingTestCasesSynchronization
    {
        /// <summary>
        /// True because removals change the suite's membership.
        /// </summary>
        public bool CanMakeTestSuiteDirty => true;

        public void ProcessRemainingTestCases(StaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSynchronizer[] remainingTestCases, SyncSettings syncSettings, BelroDorTracer tracer)
        {
            // Tracer may be null; the removal still proceeds.
            tracer?.LogDebug($"Removing {remainingTestCases.Length} test cases from test suite '{testSuiteSynchronizer.Title}'");

            foreach (ITestCaseSynchronizer remainingTestCase in remainingTestCases)
            {
                testSuiteSynchronizer.RemoveTestCase(remainingTestCase);
            }
        }
    }
}
