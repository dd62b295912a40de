/*
 * Handles test cases left in a static suite after sync by removing each from the suite, after
 * writing their count and the suite title to the output.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    public class RemoveRemainingTestCasesSinchronization : ITestSuiteRemainingTestCasesSinchronization
    {
        /// <summary>
        /// True because this policy changes suite membership.
        /// </summary>
        public bool CanMakeTestSuiteDirty
        {
            get { return true; }
        }

        public void ProcessRemainingTestCases(IStaticTestSuiteSynchronizer testSuiteSynchronizer, ITestCaseSynchronizer[] remainingTestCases, SyncSettings syncSettings)
        {
            syncSettings.OutputWriter.WriteLine(string.Format("Removing {0} test cases from test suite '{1}'", remainingTestCases.Length, testSuiteSynchronizer.Title));
            foreach (var testCaseSynchronizer in remainingTestCases)
            {
                testSuiteSynchronizer.RemoveTestCase(testCaseSynchronizer);
            }
        }

        /// <summary>
        /// Needs no project state.
        /// </summary>
        public void Initialize(IProjectSynchronizer projectSynchronizer)
        {
        }
    }
}
