/*
 * Describes one test run: its test definitions, each with its own list of results, plus the run
 * name, optional start and finish times and the test framework identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class LocalTestRun
    {
        public List<TestRunTestDefinition> TestDefinitions { get; } = new List<TestRunTestDefinition>();
        public string Name { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public string TestFrameworkIdentifier { get; set; }

        /// <summary>
        /// Counts leaf results over all definitions. For example, two definitions, one with a
        /// single plain result and one with a result holding three inner leaves, give 1 + 3 = 4.
        /// </summary>
        internal int GetTestResultCount()
        {
            return TestDefinitions.Sum(td => td.Results.Sum(r => r.GetTestResultCount()));
        }
    }
}
