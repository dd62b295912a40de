/*
 * Describes one test in a run by its name, class name, method name and description. It owns a list
 * of results that is created empty and cannot be replaced.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class TestRunTestDefinition
    {
        internal string Id { get; set; }
        public string Name { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public string Description { get; set; }
        internal string PrimaryExecutionId { get; set; }
        public List<TestRunTestResult> Results { get; } = new List<TestRunTestResult>();
    }
}
