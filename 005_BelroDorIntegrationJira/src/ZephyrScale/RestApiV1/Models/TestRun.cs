/*
 * Test run, used as the body when creating a run and as the result of reads and searches.
 * ExecutionSummary counts results per status, and the remaining members describe planning,
 * ownership and audit data.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestRun
    {
        public string ProjectKey { get; set; }

        public string Name { get; set; }

        public string TestPlanKey { get; set; }

        public string Status { get; set; }

        public string Folder { get; set; }

        public string Iteration { get; set; }

        public string IssueKey { get; set; }
        public string Version { get; set; }
        public string Owner { get; set; }
        public DateTime? PlannedStartDate { get; set; }
        public DateTime? PlannedEndDate { get; set; }
        public Dictionary<string, object> CustomFields { get; set; }
        /// <summary>
        /// Order matters here: the patcher indexes this array with each server item's Index, so the
        /// items must stay in the order the server numbers them.
        /// </summary>
        public TestResult[] Items { get; set; }

        public string Description { get; set; }
        public string Key { get; set; }
        public int? IssueCount { get; set; }
        public int? TestCaseCount { get; set; }
        public Dictionary<TestResultStatus, int> ExecutionSummary { get; set; }
        public long? EstimatedTime { get; set; }
        public long? ExecutionTime { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
    }
}
