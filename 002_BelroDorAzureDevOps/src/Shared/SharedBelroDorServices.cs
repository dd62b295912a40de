/*
 * Holds helpers used across the tool. One splits an Azure DevOps project URL into collection URL
 * and decoded project name. Others find a test case id in scenario tags, trying the branch-tag
 * prefix first when enabled and then the test-case prefix. The rest read the parameter names of a
 * scenario outline from its first Examples header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.SpecFlow;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Shared
{
    public static class SharedBelroDorServices
    {
        public static void ParseTfsProjectUrl(string tfsProjectUrl, out string tfsCollectionUrl, out string projectName)
        {
            // Trailing slashes are removed first. For example, "host/org/My%20Project/" gives
            // "host/org" and, after URL decoding, "My Project".
            var uri = tfsProjectUrl.TrimEnd('/');
            var lastSlashIdx = uri.LastIndexOf('/');
            if (lastSlashIdx < 0)
                throw new InvalidOperationException("Unable to parse Azure DevOps project URL: " + tfsProjectUrl);

            tfsCollectionUrl = uri.Substring(0, lastSlashIdx);
            projectName = uri.Substring(lastSlashIdx + 1);
            projectName = WebUtility.UrlDecode(projectName);
        }

        public static KeyValuePair<string, string>? FindTestCaseIdFromTags(IEnumerable<Tag> tags, BelroDorConfiguration config)
        {
            // Leading @ signs are removed from the Gherkin tag names before they are matched.
            return FindTestCaseIdFromTags(tags: tags.Select(t => t.Name.TrimStart('@')), config: config);
        }

        public static KeyValuePair<string, string>? FindTestCaseIdFromTags(IEnumerable<string> tags, BelroDorConfiguration config, Action<string, string[]> onDuplicates = null)
        {
            // Prefix order sets priority. The branch prefix is null, and so skipped, when branch
            // tags are disabled.
            var branchTagPrefix = config.Customizations.BranchTag.Enabled ? config.Customizations.BranchTag.Prefix : null;
            var testCaseTagPrefix = config.Synchronization.TestCaseTagPrefix;
            return FindTestCaseIdFromPriorityTags(tagsArray: tags.ToArray(), prefixes: new[] { branchTagPrefix, testCaseTagPrefix }, onDuplicates: onDuplicates);
        }

        private static KeyValuePair<string, string>? FindTestCaseIdFromPriorityTags(string[] tagsArray, string[] prefixes, Action<string, string[]> onDuplicates)
        {
            // The first prefix that yields an id wins, and the result pairs that prefix with the
            // id. Null is returned when no prefix matches.
            foreach (var prefix in prefixes.Where(p => p != null))
            {
                var id = FindTestCaseIdFromTags(testCaseTagPrefix: prefix, tags: tagsArray, onDuplicates: onDuplicates);
                if (id != null)
                    return new KeyValuePair<string, string>(prefix, id);
            }
            return null;
        }

        private static string FindTestCaseIdFromTags(string testCaseTagPrefix, IEnumerable<string> tags, Action<string, string[]> onDuplicates)
        {
            // A tag must be exactly prefix, colon, then digits. With prefix "tc", "tc:123"
            // matches, but "tc:12a" and "xtc:1" do not.
            var tcRe = new Regex(@"^" + Regex.Escape(testCaseTagPrefix) + @":(?<id>\d+)$");

            var ids = tags
                .Select(tag => tcRe.Match(tag))
                .Where(match => match.Success)
                .Select(match => match.Groups["id"].Value);

            // Without a callback, the first matching tag wins and later ones are ignored.
            if (onDuplicates == null)
                return ids.Select(id => id).FirstOrDefault();

            var arr = ids.ToArray();
            if (arr.Length == 0)
                return null;
            if (arr.Length == 1)
                return arr[0];

            // With several ids, the callback receives the prefix and all of them, and the first id
            // is still returned.
            onDuplicates(testCaseTagPrefix, arr);
            return arr[0];
        }

        public static List<string> GetParams(ScenarioOutline scenarioOutline)
        {
            // Only the first Examples block's header is read, and First throws when the outline
            // has no Examples.
            return scenarioOutline.Examples
                .First()
                .TableHeader
                .Cells
                .Select(param => param.Value)
                .ToList();
        }

        public static Dictionary<string, string> CreateParamToIdentifierMapping(ScenarioOutline scenarioOutline)
        {
            // ToDictionary throws when two header cells share a value.
            return scenarioOutline.Examples.First().TableHeader.Cells.ToDictionary(param => param.Value, param => param.Value.ToIdentifierCamelCase());
        }

        public static Dictionary<string, string> CreateParamToMtmParamNameMapping(ScenarioOutline scenarioOutline)
        {
            // Returns the same mapping as CreateParamToIdentifierMapping.
            return CreateParamToIdentifierMapping(scenarioOutline);
        }
    }
}
