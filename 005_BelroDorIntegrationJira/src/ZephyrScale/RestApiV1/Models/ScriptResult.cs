/*
 * Per-step result within a test result; the patcher matches its Index to server steps and copies
 * Status and Comment.
 */
using System;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models
{
    public class ScriptResult
    {
        public int Index { get; set; }
        public TestResultStatus? Status { get; set; }
        public string Comment { get; set; }
        public DateTime? ExecutionDate { get; set; }
        public string Description { get; set; }
    }
}
