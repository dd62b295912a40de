namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    /// <summary>
    /// Tracks the membership of one static test suite during a sync; changes take effect on Save.
    /// </summary>
    public interface IStaticTestSuiteSynchronizer
    {
        int Id { get; }
        bool IsNew { get; }
        bool IsDirty { get; }
        string Title { get; set; }

        void AddTestCase(ITestCaseSynchronizer testCase);
        bool DoNotRemoveTestCase(int testCaseId);
        void RemoveTestCase(ITestCaseSynchronizer testCaseSynchronizer);
        void Save();
    }
}
