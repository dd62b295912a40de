/*
 * Represents one test result that can hold nested inner results, forming a tree whose leaves are
 * the results that get counted and flattened. Name and TestName stand in for each other when one
 * is null. Standard output can be built from the step results by joining the non-empty outputs. A
 * property bag is created on first write, and every read of it copes with it not existing yet.
 * Clone copies the object and gives it its own list of inner results.
 */
using System.Linq;

namespace BelroDor.PublishTestResults
{
    /// <summary>
    /// The debugger label goes through GetName, so a result with no Name still shows its TestName.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{GetName()}:{Outcome}")]
    public class LocalTestResult
    {
        public LocalTestResult()
        {
        }

        public string Name { get; set; }
        public string TestName { get; set; }
        /// <summary>
        /// Clone swaps in a new list through this private setter, but that list still holds the
        /// same child objects.
        /// </summary>
        public System.Collections.Generic.List<LocalTestResult> InnerResults { get; private set; } = new System.Collections.Generic.List<LocalTestResult>();
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public TestOutcome Outcome { get; set; } = TestOutcome.Unknown;
        public System.DateTimeOffset? StartTime { get; set; }
        public System.DateTimeOffset? EndTime { get; set; }
        public System.TimeSpan? Duration { get; set; }
        public string ComputerName { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorStackTrace { get; set; }
        public string TestId { get; set; }
        public string ExecutionId { get; set; }
        public bool HasInvocationArguments
        {
            get
            {
                return this.InvocationArguments != null && this.InvocationArguments.Any();
            }
        }
        public System.Collections.Generic.IDictionary<string, string> InvocationArguments { get; set; }
        public bool HasStepResults
        {
            get
            {
                return this.StepResults != null && this.StepResults.Any();
            }
        }
        public System.Collections.Generic.List<TestRunTestStepResult> StepResults { get; set; } = new System.Collections.Generic.List<TestRunTestStepResult>();
        public string GetStdOutFromStepResults()
        {
            return GetAggregatedStdOut(this.StepResults);
        }
        public System.Collections.Generic.List<TestRunAttachment> Attachments { get; set; } = new System.Collections.Generic.List<TestRunAttachment>();
        public System.Collections.Generic.List<string> Categories { get; } = new System.Collections.Generic.List<string>();
        public int? Attempt { get; set; }
        public bool IsReRun
        {
            get
            {
                // Attempt 0 marks the first run in a rerun group: IsPartOfReRun is true but
                // IsReRun is false; Attempt 2 makes both true.
                return this.Attempt != null && this.Attempt > 0;
            }
        }
        public bool IsPartOfReRun
        {
            get
            {
                return this.Attempt != null;
            }
        }

        /// <summary>
        /// Stays null until the first AddProperty call; GetProperty and GetProperties both handle
        /// the null case.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, object> _properties;
        public void AddProperty(string key, object value)
        {
            if (this._properties == null)
            {
                this._properties = new System.Collections.Generic.Dictionary<string, object>();
            }

            // The indexer replaces the value of an existing key instead of throwing the way Add
            // would.
            this._properties[key] = value;
        }

        public T GetProperty<T>(string key, T defaultValue = default(T))
        {
            object val;
            if (this._properties == null || this._properties.TryGetValue(key, out val) == false)
            {
                return defaultValue;
            }

            // The cast is exact, so a boxed int read as long throws InvalidCastException.
            return (T)val;
        }
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>> GetProperties()
        {
            // Returns the dictionary itself, so callers see properties added later.
            return this._properties ?? System.Linq.Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, object>>();
        }

        public string GetName()
        {
            return this.Name ?? this.TestName ?? "";
        }

        public string GetTestName()
        {
            return this.TestName ?? this.Name ?? "";
        }

        internal static string GetAggregatedStdOut(System.Collections.Generic.List<TestRunTestStepResult> stepResults)
        {
            // Returns null, not an empty string, when no step has output; an empty list also gives
            // null, because All is true on an empty sequence.
            if (stepResults == null || stepResults.All((sr) => string.IsNullOrEmpty(sr.StdOut)))
            {
                return null;
            }

            // For steps with output "a", "" and "b", the result is "a", a newline, then "b".
            return System.String.Join(System.Environment.NewLine, stepResults.Where(sr => !System.String.IsNullOrEmpty(sr.StdOut)).Select(sr => sr.StdOut));
        }

        internal LocalTestResult Clone()
        {
            // MemberwiseClone is shallow, so StepResults, Attachments, Categories and the property
            // dictionary are shared with the original.
            var item = (LocalTestResult)this.MemberwiseClone();
            item.InnerResults = new System.Collections.Generic.List<LocalTestResult>(this.InnerResults);
            return item;
        }

        /// <summary>
        /// Only leaves count: a parent with one leaf child and one child holding three leaves gives
        /// 4, and the parents add nothing.
        /// </summary>
        internal int GetTestResultCount()
        {
            if (!this.InnerResults.Any())
            {
                return 1;
            }

            return this.InnerResults.Sum(ir => ir.GetTestResultCount());
        }
        internal System.Collections.Generic.IEnumerable<LocalTestResult> GetFlattenLeafResults()
        {
            if (!this.InnerResults.Any())
            {
                // A result with no children is itself its only leaf.
                return new[] { this };
            }

            return this.GetFlattenLeafInnerResults();
        }

        internal System.Collections.Generic.IEnumerable<LocalTestResult> GetFlattenLeafInnerResults()
        {
            // Intermediate nodes are skipped; only childless results are returned, in depth-first
            // order.
            return this.InnerResults.SelectMany(ir =>
            {
                if (!ir.InnerResults.Any())
                {
                    return new[] { ir };
                }

                return ir.GetFlattenLeafInnerResults();
            });
        }
    }
}
