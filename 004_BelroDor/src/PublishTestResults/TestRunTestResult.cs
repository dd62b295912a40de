/*
 * Holds one test result from a run, with optional nested inner results, step results, attachments
 * and extra named properties. Internal helpers copy the result and count or flatten the tree down
 * to its leaf results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.PublishTestResults
{
    public class TestRunTestResult
    {
        /// <summary>
        /// Created on the first AddProperty call, so a result with no extra properties carries no
        /// dictionary.
        /// </summary>
        private Dictionary<string, object>? _properties;

        public string? Name { get; set; }

        public TestOutcome Outcome { get; set; } = TestOutcome.Unknown;
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }

        public TimeSpan? Duration { get; set; }
        public string? ComputerName { get; set; }

        public string? StdOut { get; set; }
        public string? StdErr { get; set; }

        public string? ErrorMessage { get; set; }
        public string? ErrorStackTrace { get; set; }

        public List<TestRunTestResult> InnerResults { get; private set; } = new List<TestRunTestResult>();

        public List<TestRunTestStepResult> StepResults { get; set; } = new List<TestRunTestStepResult>();
        public List<TestRunAttachment> Attachments { get; set; } = new List<TestRunAttachment>();

        public string? ExecutionId { get; set; }

        public bool HasDataRow => DataRow != null && DataRow.Any();
        public IDictionary<string, string>? DataRow { get; set;  }

        public bool HasStepResults => StepResults != null && StepResults.Any();

        public int? Attempt { get; set; }

        /// <summary>
        /// Attempt 0 counts as part of a re-run but not as a re-run itself. Any attempt above 0 is
        /// a re-run, and null means neither.
        /// </summary>
        public bool IsReRun => Attempt is > 0;
        public bool IsPartOfReRun => Attempt != null;

        public void AddProperty(string key, object value)
        {
            _properties ??= new Dictionary<string, object>();
            // A repeated key replaces the earlier value.
            _properties[key] = value;
        }

        public T? GetProperty<T>(string key, T? defaultValue=default)
        {
            if (_properties == null) return defaultValue;
            // The stored value is cast to T, so asking for a type other than the stored one throws
            // an InvalidCastException.
            return _properties.TryGetValue(key, out var value) ? (T)value : defaultValue;
        }

        public IEnumerable<KeyValuePair<string, object>> GetProperties()
        {
            return _properties ?? Enumerable.Empty<KeyValuePair<string, object>>();
        }

        public static string? GetAggregatedStdOut(List<TestRunTestStepResult>? stepResults)
        {
            // An empty list, or one where every StdOut is blank, gives null rather than an empty
            // string.
            if (stepResults == null || stepResults.All(sr => string.IsNullOrEmpty(sr.StdOut)))
                return null;

            return string.Join(Environment.NewLine, stepResults.Where(sr => !string.IsNullOrEmpty(sr.StdOut)).Select(sr => sr.StdOut));
        }

        internal TestRunTestResult Clone()
        {
            // Shallow copy: InnerResults gets its own list, so adding to it leaves the original
            // alone. The inner results themselves, the other lists and the properties stay shared
            // with the original.
            var clone = (TestRunTestResult)MemberwiseClone();
            clone.InnerResults = new List<TestRunTestResult>(InnerResults);
            return clone;
        }

        internal int GetTestResultCount()
        {
            // A leaf counts as one. For example, two inner results, one a leaf and one with three
            // leaves, give 4.
            if (!InnerResults.Any()) return 1;

            return InnerResults.Sum(ir => ir.GetTestResultCount());
        }

        internal IEnumerable<TestRunTestResult> GetFlattenLeafResults()
        {
            if (!InnerResults.Any()) return new[] { this };

            return GetFlattenLeafInnerResults();
        }

        internal IEnumerable<TestRunTestResult> GetFlattenLeafInnerResults()
        {
            // Recurses through every level and returns only results that have no inner results, in
            // list order.
            return InnerResults.SelectMany(ir => ir.InnerResults.Any() ? ir.GetFlattenLeafInnerResults() : new[] { ir });
        }
    }
}
