/*
 * Mutable record of one step's result, with its outcome, captured output, error details, timing
 * and attachments.
 */
namespace BelroDor.PublishTestResults;

using System;
using System.Collections.Generic;

public class TestRunTestStepResult
{
    /// <summary>
    /// Starts as Unknown until a reader sets an actual outcome.
    /// </summary>
    public TestOutcome Outcome { get; set; }  = TestOutcome.Unknown;

    public string StdOut { get; set; }
    public string StdErr { get; set; }

    public string ErrorMessage { get; set; }
    public string ErrorStackTrace { get; set; }

    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    /// <summary>
    /// Duration is stored separately from the start and end times, and nothing here keeps the three
    /// consistent.
    /// </summary>
    public TimeSpan? Duration { get; set; }
    public List<TestRunAttachment> Attachments { get; set; }
}
