/*
 * Holds one test result and, for merged scenario results, the results it was built from in
 * InnerResults.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class TestRunUnitTestResult
    {
        public TestOutcome Outcome { get; set; }
        public string ExecutionId { get; set; }
        public DateTime? StartTime { get; set; }
        public string ComputerName { get; set; }
        public string Name { get; set; }
        public DateTime? EndTime { get; set; }
        public string ResultType { get; set; }
        public TimeSpan? Duration { get; set; }
        public string DataRowInfo { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field, then InnerResults gets its own list, so adding to
        /// the copy's list leaves the original's list alone. The inner result objects themselves
        /// are still shared.
        /// </summary>
        public TestRunUnitTestResult Clone()
        {
            TestRunUnitTestResult result = (TestRunUnitTestResult)MemberwiseClone();
            result.InnerResults = new List<TestRunUnitTestResult>(InnerResults);
            return result;
        }

        public List<TestRunUnitTestResult> InnerResults { get; private set; } = new List<TestRunUnitTestResult>();
    }
}
