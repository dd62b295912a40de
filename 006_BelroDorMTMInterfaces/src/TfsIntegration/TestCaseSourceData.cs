/*
 * Models a scenario as title, tags, work item links, steps and example rows, and renders it as
 * Gherkin-style text. GetScenarioText feeds ToString, the comparison that ignores examples, and
 * CalculateHash. For the hash, column order is sorted and link ids are added, so equal content
 * gives an equal hash.
 */
namespace BelroDor.MTM.Interfaces.TfsIntegration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public class TestCaseSourceData
    {
        public string Title { get; set; }

        public List<TestStepSourceData> TestSteps { get; set; } = new List<TestStepSourceData>();

        public LinkData[] Links { get; set; }

        public string[] Tags { get; set; }

        public IDictionary<string, string>[] ParamValues { get; set; } = new IDictionary<string, string>[0];

        private bool isValid = true;

        /// <summary>
        /// False if the own flag is false or any step is invalid; setting true cannot override an
        /// invalid step.
        /// </summary>
        public bool IsValid
        {
            get { return isValid && TestSteps.All(ts => ts.IsValid); }
            set { isValid = value; }
        }

        public string ScenarioName
        {
            get
            {
                // "Scenario Outline: Log in" gives "Log in"; a title with no colon is returned
                // whole, trimmed.
                int separatorIndex = Title.IndexOf(':');
                if (separatorIndex < 0)
                {
                    return Title.Trim();
                }

                return Title.Substring(separatorIndex + 1).Trim();
            }
        }

        public string GetScenarioText(bool includeExamples, bool normalizeParams = false)
        {
            StringBuilder result = new StringBuilder();
            // Tags must not be null; they are sorted, so {"smoke","api"} gives "@api @smoke".
            if (Tags.Any())
            {
                result.Append("@");
                result.AppendLine(string.Join(" @", Tags.OrderBy(t => t)));
            }

            // Links appear only in normalized text, as ascending "@wi:" ids, so ToString and
            // EqualsWithoutParamValues ignore them.
            if (normalizeParams && Links.Any())
            {
                result.Append("@wi:");
                result.AppendLine(string.Join(" @wi:", Links.OrderBy(l => l.WorkItemId).Select(l => l.WorkItemId)));
            }
            
            result.AppendLine(Title);

            foreach (TestStepSourceData testStepSourceData in TestSteps)
            {
                result.Append(testStepSourceData);
            }

            if (ParamValues.Any() & includeExamples)
            {
                AppendScenarioOutlineExamplesText(result, normalizeParams ? Normalize(ParamValues) : ParamValues);
            }

            return result.ToString();
        }

        private IDictionary<string, string>[] Normalize(IDictionary<string, string>[] paramValues)
        {
            // Columns are the first row's keys, sorted; every row must contain each of them or the
            // lookup throws.
            var normalizedHeaders = paramValues[0].Keys.OrderBy(k => k).ToArray();
            var normalized = paramValues.Select(pv => normalizedHeaders.ToDictionary(h => h, h => pv[h]));
            return normalized.ToArray();
        }

        private static void AppendScenarioOutlineExamplesText(StringBuilder result, IDictionary<string, string>[] paramValues)
        {
            result.AppendLine("Examples:");
            var table = new List<string[]>();
            // Header and cell order follow the first row's keys; outline parameter rewriting is
            // off, so values are written as they are.
            table.Add(paramValues[0].Keys.ToArray());
            table.AddRange(paramValues.Select(pv => table[0].Select(columnName => pv[columnName]).ToArray()));

            TestStepSourceData.AppendTable(table, result, null, false);
        }

        /// <summary>
        /// Needs at least one example row, since the header comes from ParamValues[0].
        /// </summary>
        public string GetScenarioOutlineExamplesText()
        {
            StringBuilder result = new StringBuilder();
            AppendScenarioOutlineExamplesText(result, ParamValues);
            return result.ToString();
        }

        public override string ToString()
        {
            return GetScenarioText(includeExamples: true);
        }

        public string CalculateHash()
        {
            string scenarioText = GetScenarioText(includeExamples: true, normalizeParams: true);
            // Makes an invalid test case hash differently from a valid one with the same text.
            if (!IsValid)
            {
                scenarioText = "INVALID:" + scenarioText;
            }

            using (var md5 = MD5.Create())
            {
                var inputBytes = System.Text.Encoding.Unicode.GetBytes(scenarioText);
                // The 16 MD5 bytes fill a Guid, printed by "N" as 32 hex digits.
                Guid hash = new Guid(md5.ComputeHash(inputBytes));
                return hash.ToString("N");
            }
        }
        
        public bool EqualsWithoutParamValues(TestCaseSourceData other)
        {
            return this.GetScenarioText(includeExamples: false) == other.GetScenarioText(includeExamples: false);
        }
    }
}
