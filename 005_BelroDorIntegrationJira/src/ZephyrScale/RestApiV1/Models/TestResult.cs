/*
 * Result of one test case in a run, used for run items, for creating and updating results and for
 * result listings. After a run is created, CreateTestRunPatcher reads ScriptResults, Version,
 * Iteration and TestCaseKey from the run's Items and re-applies them through separate calls.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class TestResult
    {
        public string Key { get; set; }
        public int? Id { get; set; }
        public string TestCaseKey { get; set; }
        public TestResultStatus? Status { get; set; }
        public string Environment { get; set; }
        public string Comment { get; set; }
        public string AssignedTo { get; set; }
        public string ExecutedBy { get; set; }
        public DateTime? ExecutionDate { get; set; }
        public DateTime? ActualStartDate { get; set; }
        public DateTime? ActualEndDate { get; set; }
        public bool? Automated { get; set; }
        public string[] IssueLinks { get; set; }
        public ScriptResult[] ScriptResults { get; set; }
        public Dictionary<string, object> CustomFields { get; set; }
        public long? EstimatedTime { get; set; }
        public long? ExecutionTime { get; set; }
        public string Iteration { get; set; }
        public string Version { get; set; }
    }
}
