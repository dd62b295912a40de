/*
 * Holds the outcome, output, error details, timing and attachments of one step within a test
 * result. Attachments starts null here, unlike the empty list on test results.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class TestRunTestStepResult
    {
        public TestOutcome Outcome { get; set; } = TestOutcome.Unknown;

        public string StdOut { get; set; }

        public string StdErr { get; set; }

        public string ErrorMessage { get; set; }

        public string ErrorStackTrace { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public TimeSpan? Duration { get; set; }

        public List<TestRunAttachment> Attachments { get; set; }
    }
}
