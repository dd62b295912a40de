/*
 * Takes a project synchronizer in Initialize and processes a static suite's remaining test cases
 * under given sync settings.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public interface ITestSuiteRemainingTestCasesSinchronization
    {
        bool CanMakeTestSuiteDirty { get; }
        void ProcessRemainingTestCases(IStaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSynchronizer[] remainingTestCases, SyncSettings syncSettings);
        void Initialize(IProjectSynchronizer projectSynchronizer);
    }
}
