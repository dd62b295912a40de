/*
 * Static helpers shared by the decorators. They find the @tfs: project URL and the tc: test case
 * id among Gherkin tags, split a project URL into a collection URL and a decoded project name, and
 * read an outline's parameter names from its first Examples header, mapping each to a camel-case
 * identifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.MTM
{
    public static class Utils
    {
        public const string TestCaseTagPrefix = "tc:";
        public const string ScenarioOutlineMethodPrefix = "_MtmWrapper_";

        public static void ParseTfsProjectUrl(string tfsProjectUrl, out string tfsCollectionUrl, out string projectName)
        {
            // Trailing slashes are removed before splitting, so "a/b/c/" gives collection "a/b"
            // and project "c". A URL with no slash at all throws.
            string trimmedUrl = tfsProjectUrl.TrimEnd('/');
            int lastSlashPos = trimmedUrl.LastIndexOf('/');
            if (lastSlashPos < 0)
                throw new InvalidOperationException(string.Format("Unable to parse TFS project URL: {0}", tfsProjectUrl));
            tfsCollectionUrl = trimmedUrl.Substring(0, lastSlashPos);
            projectName = trimmedUrl.Substring(lastSlashPos + 1);
            // IF the URL was created by TFS itl will encode the project name (e.g. my%20test%20project )
            // in this case decoding is required if used in calls to the API
            projectName = WebUtility.UrlDecode(projectName);
        }

        public static string GetTfsTagName(string tfsProjectUrl)
        {
            return string.Format("@tfs:{0}", tfsProjectUrl);
        }

        public static string GetProjectUrl(Feature feature)
        {
            // Unanchored: the URL is everything after the first "@tfs:" in a tag name. The first
            // feature tag that matches wins.
            var tfsTagRe = new Regex(@"@tfs:(?<url>.+)");
            foreach (var tag in feature.Tags.Select(t => t.Name))
            {
                var match = tfsTagRe.Match(tag);
                if (match.Success)
                {
                    return match.Groups["url"].Value;
                }
            }
            return null;
        }

        public static int? FindTestCaseIdFromTags(string testCaseTagPrefix, IEnumerable<Tag> tags)
        {
            // Anchored with digits only, so "@tc:123" gives 123 and "@tc:12a" gives nothing. A
            // digit run beyond the int range makes int.Parse throw.
            var re = new Regex("^@" + Regex.Escape(testCaseTagPrefix) + @"(?<id>\d+)$");
            foreach (var tag in tags)
            {
                var match = re.Match(tag.Name);
                if (match.Success)
                    return int.Parse(match.Groups["id"].Value);
            }
            return null;
        }

        public static List<string> GetParams(ScenarioOutline scenarioOutline)
        {
            // First() throws for an outline with no Examples. Headers of later example sets are
            // not read.
            return scenarioOutline.Examples.First().TableHeader.Cells.Select(param => param.Value).ToList();
        }

        public static Dictionary<string, string> CreateParamToIdentifierMapping(ScenarioOutline scenarioOutline)
        {
            // ToDictionary throws when two header cells carry the same text.
            return scenarioOutline.Examples.First().TableHeader.Cells.ToDictionary(param => param.Value,
                param => param.Value.ToIdentifierCamelCase());
        }

        public static Dictionary<string, string> CreateParamToMtmParamNameMapping(ScenarioOutline scenarioOutline)
        {
            // The column names expected in the MTM data row are exactly these camel-case
            // identifiers.
            return CreateParamToIdentifierMapping(scenarioOutline);
        }
    }
}
