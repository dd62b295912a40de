/*
 * Holds one test case as a Gherkin scenario (title, tags, work-item links, steps and outline
 * example rows) and turns it into text or into a hash used to detect changes. All text goes
 * through GetTransformedScenarioTextInternal, which writes tags, optional links, the title, each
 * step's ToString and an optional Examples table. CalculateHash picks its representation from a
 * tool setting: V1 is that text with links and sorted example columns, and V2 is indented JSON of
 * a clone with sorted tags, links and columns, so reordering those collections leaves the hash
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelroDor.AzureDevOps.Synchronizer.Synchronization;
using Newtonsoft.Json;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Diff
{
    public class TestCaseSourceData
    {
        private bool isInvalid;
        public string Title { get; set; }
        public LinkData[] Links { get; set; }
        public string[] Tags { get; set; }

        public List<TestStepSourceData> TestSteps { get; set; } = new List<TestStepSourceData>();
        public IDictionary<string, string>[] ParamValues { get; set; } = new IDictionary<string, string>[0];

        public bool IsInvalid
        {
            // True when the case itself is flagged or any step is flagged. Setting false does not
            // clear the flags on the steps.
            get { return isInvalid || TestSteps.Any(ts => ts.IsInvalid); }
            set { isInvalid = value; }
        }

        public string ScenarioKeyword
        {
            get
            {
                // Example: "Scenario Outline: Add items" gives keyword "Scenario Outline" and name
                // "Add items". A title with no colon gives an empty keyword and the whole trimmed
                // title as the name.
                var index = Title.IndexOf(':');
                if (index < 0)
                    return "";
                return Title.Substring(0, index).Trim();
            }
        }

        public string ScenarioName
        {
            get
            {
                var index = Title.IndexOf(':');
                if (index < 0)
                    return Title.Trim();
                return Title.Substring(index + 1).Trim();
            }
        }

        public string GetTransformedScenarioText(ITagTransformation tagTransformation, bool includeExamples)
        {
            return GetTransformedScenarioTextInternal(tagTransformation, includeExamples, false);
        }

        public string GetTransformedScenarioTextInternal(ITagTransformation tagTransformation, bool includeExamples, bool normalizeParams)
        {
            StringBuilder result = new StringBuilder();
            if (Tags.Any())
            {
                // Tags are sorted before they are transformed. A tag that the transformation maps
                // to null is dropped, and if none remain no tag line is written.
                var transformedTags =
                    from tag in Tags.Select(t => t).OrderBy(t => t)
                    select tagTransformation.FromTfsTagToGherkinTag(tag)
                    into gherkinTag
                    where gherkinTag != null
                    select $"@{gherkinTag}";
                var tagList = string.Join(" ", transformedTags);
                if (!string.IsNullOrWhiteSpace(tagList))
                    result.AppendLine(tagList);
            }

            // Only the normalized V1 form includes links, written as one line such as "@wi:12
            // @wi:40" and sorted by work item id.
            if (normalizeParams && Links.Any())
            {
                result.Append("@wi:");
                result.AppendLine(string.Join(" @wi:", Links.OrderBy(l => l.WorkItemId).Select(l => l.WorkItemId)));
            }

            result.AppendLine(Title);
            foreach (var testStep in TestSteps)
                result.Append(testStep);
            if (ParamValues.Any() && includeExamples)
                AppendScenarioOutlineExamplesText(result, normalizeParams ? NormalizeParamValues(ParamValues) : ParamValues);

            return result.ToString();
        }

        private static void AppendScenarioOutlineExamplesText(StringBuilder result, IDictionary<string, string>[] paramValues)
        {
            result.AppendLine("Examples:");
            // Column order comes from the first row's keys, and every row is read through those
            // keys. So at least one row must exist, and each row needs all of those keys.
            var table = new List<string[]> {paramValues[0].Keys.ToArray()};
            table.AddRange(paramValues.Select(pv => table[0].Select(columnName => pv[columnName]).ToArray()));

            // Cells are written as they are, because @name replacement is turned off for example
            // values.
            TestStepSourceData.AppendTable(table, result, null, false);
        }

        public string GetScenarioOutlineExamplesText()
        {
            var result = new StringBuilder();
            AppendScenarioOutlineExamplesText(result, ParamValues);
            return result.ToString();
        }

        [Obsolete("Should not call ToString directly")]
        private string GetScenarioTextForToString()
        {
            return GetTransformedScenarioTextInternal(new IdenticalTagTransformation(), true, false);
        }

        private IDictionary<string, string>[] NormalizeParamValues(IDictionary<string, string>[] paramValues)
        {
            if (!ParamValues.Any())
                return ParamValues;

            // Rebuilds every row with its keys in sorted order, so the column order no longer
            // depends on how the rows were built.
            var normalizedHeaders = paramValues[0].Keys.OrderBy(k => k).ToArray();
            return paramValues
                .Select(pv => normalizedHeaders.ToDictionary(h => h, h => pv[h])).ToArray();
        }

        private TestCaseSourceData Normalize()
        {
            // This is a shallow copy. The sorted arrays are new, but TestSteps is the same list as
            // in the original, and the original stays unchanged.
            var result = (TestCaseSourceData) MemberwiseClone();
            result.Tags = Tags.OrderBy(t => t).ToArray();
            result.Links = Links.OrderBy(l => l.WorkItemId).ThenBy(l => l.Type).ToArray();
            result.ParamValues = NormalizeParamValues(ParamValues);

            return result;
        }

        public override string ToString()
        {
            return GetScenarioTextForToString();
        }

        public string GetStringRepresentationV1()
        {
            return GetTransformedScenarioTextInternal(new IdenticalTagTransformation(), true, true);
        }

        public TestCaseHash CalculateHash(SyncSettings settings)
        {
            var hashSource = settings.Configuration.ToolSettings.UseV2Hash ? 
                GetStringRepresentationV2() : GetStringRepresentationV1();
            // The prefix makes an invalid case hash differently from a valid one with the same
            // content.
            if (IsInvalid)
            {
                hashSource = "INVALID:" + hashSource;
            }
            return new TestCaseHash(HashCalculator.CalculateHash(hashSource));
        }

        private string GetStringRepresentationV2()
        {
            // Null and default values are left out, so unset properties and false flags do not
            // appear. Step properties marked JsonIgnore never affect this hash.
            return JsonConvert.SerializeObject(Normalize(), Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }
    }
}
