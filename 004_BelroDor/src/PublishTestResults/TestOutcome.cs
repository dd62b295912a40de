namespace BelroDor.PublishTestResults;

/// <summary>
/// Values are explicit and have gaps: 14 to 19 are unused, NotApplicable is 20 and Unknown is 100.
/// Error is zero, so an unset outcome reads as Error, not Unknown. Keep existing numbers when
/// adding members, because casts between integers and outcomes rely on them.
/// </summary>
public enum TestOutcome
{
    // Summary:
    //     The test run completed with an unhandled exception. Typically, this indicates
    //     a fatal error in tests or product code.
    Error = 0,
    //
    // Summary:
    //     The test run sucessfully completed, but the test results show failure.
    Failed = 1,
    //
    // Summary:
    //     The test was run to be timed-out.
    Timeout = 2,
    //
    // Summary:
    //     The test was aborted before it could complete. For example, this might be because
    //     of user action in the middle of the run.
    Aborted = 3,
    //
    // Summary:
    //     The test run does not have a Pass/Fail status. For example, the test might be
    //     blocked or not executed because the previous test failed.
    Inconclusive = 4,
    //
    // Summary:
    //     The test run passed, but the run aborted before all tests in the run could complete
    //     to provide a final summary.
    PassedButRunAborted = 5,
    //
    // Summary:
    //     The test was not executed. For example, this might be because the test is disabled
    //     in the IDE.
    NotRunnable = 6,
    //
    // Summary:
    //     The test is in the TCM pool, but not it has not been selected to run for the
    //     current test run.
    NotExecuted = 7,
    //
    // Summary:
    //     The test was not executed because the execution environment is disconnected
    //     or the test run is aborted.
    Disconnected = 8,
    //
    // Summary:
    //     The test run passed with warning message.
    Warning = 9,
    //
    // Summary:
    //     The test run passed successfully.
    Passed = 10,
    //
    // Summary:
    //     The test run completed but the completion status of the individual test is not
    //     known.
    Completed = 11,
    //
    // Summary:
    //     The test is running but the run has still not completed.
    InProgress = 12,
    //
    // Summary:
    //     The test has not yet been executed.
    Pending = 13,
    //
    // Summary:
    //     Not applicable
    NotApplicable = 20,
    //
    // Summary:
    //     Not impacted
    NotImpacted = 21,
    //
    // Summary:
    //     The test outcome is unknown and does not match any of the preceding outcomes.
    Unknown = 100
}
