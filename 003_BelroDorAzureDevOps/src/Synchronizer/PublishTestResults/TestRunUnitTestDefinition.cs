/*
 * Describes one test definition from a local run together with the results recorded for it.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.PublishTestResults
{
    public class TestRunUnitTestDefinition
    {
        public string Id { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public string PrimaryExecutionId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AdapterTypeName { get; set; }

        public List<TestRunUnitTestResult> Results { get; } = new List<TestRunUnitTestResult>();

        /// <summary>
        /// Picks the result whose ExecutionId equals PrimaryExecutionId and falls back to the first
        /// result when none does. It is null only when Results is empty, and the merging matcher
        /// drops such definitions.
        /// </summary>
        public TestRunUnitTestResult PrimaryResult => 
            Results.FirstOrDefault(r => r.ExecutionId == PrimaryExecutionId) ?? Results.FirstOrDefault();
    }
}
