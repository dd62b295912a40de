/*
 * In-memory record of one local test run: its name, optional start and finish times, and the test
 * definitions collected for it.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class LocalTestRun
    {
        public string Name { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        /// <summary>
        /// Get-only and created empty, so callers add definitions to this list rather than
        /// replacing it.
        /// </summary>
        public List<TestRunUnitTestDefinition> TestDefinitions { get; } = new List<TestRunUnitTestDefinition>();
    }
}
