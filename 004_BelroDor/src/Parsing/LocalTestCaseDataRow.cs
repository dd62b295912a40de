/*
 * A test case data row stored as ordered key-value pairs, with lookup of the value by key.
 */
using System.Linq;
using System.Collections.Generic;

namespace BelroDor.Parsing
{
    public class LocalTestCaseDataRow : List<KeyValuePair<string, string>>
    {
        public LocalTestCaseDataRow()
        {
            
        }

        public LocalTestCaseDataRow(IEnumerable<KeyValuePair<string, string>> collection) : base(collection)
        {
        }

        /// <summary>
        /// Keys come in row order, and duplicate keys appear twice.
        /// </summary>
        public string[] Keys => this.Select(dr => dr.Key).ToArray();

        /// <summary>
        /// Single throws when the key is missing or occurs more than once. Keys are compared by
        /// exact, case-sensitive equality.
        /// </summary>
        public string this[string key]
            => this.Single(dr => dr.Key.Equals(key)).Value;
    }
}
