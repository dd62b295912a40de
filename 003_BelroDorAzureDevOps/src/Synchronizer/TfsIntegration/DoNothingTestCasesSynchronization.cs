using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    /// <summary>
    /// Remaining-test-case policy that leaves the suite untouched, so test cases no longer matched
    /// by any scenario stay in it.
    /// </summary>
    public class DoNothingTestCasesSynchronization : ITestSuiteRemainingTestCasesSynchronization
    {
        /// <summary>
        /// False because this policy never changes suite membership.
        /// </summary>
        public bool CanMakeTestSuiteDirty => false;

        public void ProcessRemainingTestCases(StaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSynchronizer[] remainingTestCases, SyncSettings syncSettings, BelroDorTracer tracer)
        {
        }
    }
}
