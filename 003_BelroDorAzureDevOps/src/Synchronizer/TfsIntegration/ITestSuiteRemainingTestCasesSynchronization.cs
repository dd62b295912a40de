/*
 * Contract for handling test cases left over after a static test suite is synchronized;
 * CanMakeTestSuiteDirty reports whether this handling can mark the suite dirty.
 */
using BelroDor.AzureDevOps.Synchronizer.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration
{
    public interface ITestSuiteRemainingTestCasesSynchronization
    {
        bool CanMakeTestSuiteDirty { get; }
        void ProcessRemainingTestCases(StaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSynchronizer[] remainingTestCases, SyncSettings syncSettings, BelroDorTracer tracer);
    }
}
