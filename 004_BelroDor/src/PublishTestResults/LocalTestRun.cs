using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.PublishTestResults
{
    /// <summary>
    /// The results and attachments that a test result loader read from one result file.
    /// </summary>
    public class LocalTestRun
    {
        public List<LocalTestResult> TestResults { get; } = new List<LocalTestResult>();
        public List<TestRunAttachment> Attachments { get; } = new List<TestRunAttachment>();
        public string Name { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? FinishTime { get; set; }
        public string TestFrameworkIdentifier { get; set; }

        /// <summary>
        /// Counts leaf results, so a result with inner results counts its leaves rather than
        /// itself.
        /// </summary>
        internal int GetTestResultCount()
        {
            return TestResults.Sum(r => r.GetTestResultCount());
        }
    }
}
