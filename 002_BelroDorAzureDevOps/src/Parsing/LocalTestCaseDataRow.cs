/*
 * One data row as ordered name/value pairs. The string indexer uses Single with case-sensitive key
 * equality, so it throws InvalidOperationException when the key is absent or appears more than
 * once.
 */
using System.Linq;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Parsing
{
    public class LocalTestCaseDataRow : List<KeyValuePair<string, string>>
    {
        public LocalTestCaseDataRow()
        {
        }

        public LocalTestCaseDataRow(IEnumerable<KeyValuePair<string, string>> collection)
            : base(collection)
        {
        }

        public string[] Keys => this.Select(dr => dr.Key).ToArray();

        public string this[string key] => this.Single(dr => dr.Key.Equals(key)).Value;
    }
}
