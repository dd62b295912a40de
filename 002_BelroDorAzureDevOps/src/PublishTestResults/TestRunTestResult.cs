/*
 * Represents one test result, which may nest inner results to form a tree, such as data-driven
 * rows or retries. It also carries step results, timing, attachments, output, error details, an
 * optional data row and free-form typed properties. The counting and flattening helpers walk the
 * inner-result tree to treat leaves as the actual results. Clone copies the top level only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.AzureDevOps.PublishTestResults
{
    public class TestRunTestResult
    {
        public TestOutcome Outcome { get; set; } = TestOutcome.Unknown;
        public string Name { get; set; }
        public List<TestRunTestResult> InnerResults { get; private set; } = new List<TestRunTestResult>();

        public List<TestRunTestStepResult> StepResults { get; set; } = new List<TestRunTestStepResult>();

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public TimeSpan? Duration { get; set; }

        public List<TestRunAttachment> Attachments { get; set; } = new List<TestRunAttachment>();
        public string ComputerName { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        internal string ExecutionId { get; set; }
        internal string ResultType { get; set; }
        internal string DataRowInfo { get; set; }

        /// <summary>
        /// True only when a data row is set and has at least one entry.
        /// </summary>
        public bool HasDataRow => DataRow != null && DataRow.Any();
        public IDictionary<string, string> DataRow { get; set; }

        public bool HasStepResults => StepResults != null && StepResults.Any();

        public int? Attempt { get; set; }

        /// <summary>
        /// A null or zero attempt counts as not a rerun.
        /// </summary>
        public bool IsReRun => Attempt is > 0;

        public void AddProperty(string key, object value)
        {
            // The property dictionary is created on first use, and writing an existing key
            // overwrites its value.
            _properties ??= new Dictionary<string, object>();
            _properties[key] = value;
        }

        public T GetProperty<T>(string key, T defaultValue = default)
        {
            if (_properties == null || !_properties.TryGetValue(key, out var value))
                return defaultValue;
            // A missing key returns the default value. A stored value of another type throws
            // InvalidCastException.
            return (T)value;
        }

        public static string GetAggregatedStdOut(List<TestRunTestStepResult> stepResults)
        {
            // Returns null when the list is null, empty, or holds no output, since All is true on
            // an empty sequence. Otherwise only non-empty outputs are joined with newlines.
            if (stepResults == null || stepResults.All(sr => string.IsNullOrEmpty(sr.StdOut)))
            {
                return null;
            }

            return string.Join(Environment.NewLine, stepResults.Where(sr => !string.IsNullOrEmpty(sr.StdOut)).Select(sr => sr.StdOut));
        }

        internal TestRunTestResult Clone()
        {
            // MemberwiseClone shares the reference fields with the original, including
            // StepResults, Attachments, DataRow and the property dictionary. Only the InnerResults
            // list itself is copied, and its elements stay shared.
            var result = (TestRunTestResult)MemberwiseClone();
            result.InnerResults = new List<TestRunTestResult>(InnerResults);
            return result;
        }

        internal int GetTestResultCount()
        {
            // A result with no inner results counts as 1. Otherwise the count is the sum over its
            // subtree, so a result with inner results A and B, where B holds C and D, counts 3.
            if (!InnerResults.Any())
                return 1;
            return InnerResults.Sum(ir => ir.GetTestResultCount());
        }

        internal IEnumerable<TestRunTestResult> GetFlattenLeafInnerResults()
        {
            // Yields leaves under this result in order, not the result itself. In the example
            // above it yields A, C, D, and a result with no inner results yields nothing.
            return InnerResults.SelectMany(ir =>
            {
                if (!ir.InnerResults.Any())
                    return new[] { ir };

                return ir.GetFlattenLeafInnerResults();
            });
        }

        private Dictionary<string, object> _properties;
    }
}
