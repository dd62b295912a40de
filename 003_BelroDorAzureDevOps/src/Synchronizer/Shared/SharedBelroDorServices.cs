/*
 * Shared helpers for synchronization. They split an Azure DevOps project URL into its collection
 * URL and project name, find a test case id in a scenario's Gherkin tags by trying the configured
 * tag prefixes in priority order, and read scenario outline parameter names from the header row of
 * the first Examples table. The regex that matches a prefix is built on each call. The
 * parameter-to-name mapping helper simply delegates to the identifier mapping, so both produce the
 * same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Configuration;
using TechTalk.SpecFlow.Tracing;

namespace BelroDor.AzureDevOps.Synchronizer.Shared
{
    public static class SharedBelroDorServices
    {
        /// <summary>
        /// Example: '.../coll/My%20Proj/' is first trimmed of its trailing slash. The part before
        /// the last slash becomes the collection URL and 'My Proj' becomes the project name. Input
        /// that has no slash at all throws InvalidOperationException.
        /// </summary>
        public static void ParseTfsProjectUrl(string tfsProjectUrl, out string tfsCollectionUrl, out string projectName)
        {
            string tfsProjectUrlNoSlash = tfsProjectUrl.TrimEnd('/');
            int lastSlash = tfsProjectUrlNoSlash.LastIndexOf('/');
            if (lastSlash < 0)
                throw new InvalidOperationException("Unable to parse Azure DevOps project URL: " + tfsProjectUrl);

            tfsCollectionUrl = tfsProjectUrlNoSlash.Substring(0, lastSlash);
            projectName = tfsProjectUrlNoSlash.Substring(lastSlash + 1);
            // project name can be url-encoded
            projectName = WebUtility.UrlDecode(projectName);
        }

        /// <summary>
        /// The branch tag prefix is used only when the branch tag customization is enabled;
        /// otherwise it is null and skipped. The result pairs the prefix that matched with the id,
        /// or is null when no tag matches.
        /// </summary>
        public static KeyValuePair<string, int>? FindTestCaseIdFromTags(IEnumerable<Tag> tags, BelroDorConfiguration config)
        {
            string branchTagPrefix = config.Customizations.BranchTag.Enabled ? config.Customizations.BranchTag.Prefix : null;
            string testCaseTagPrefix = config.Synchronization.TestCaseTagPrefix;
            return FindTestCaseIdFromPriorityTags(tags, branchTagPrefix, testCaseTagPrefix);
        }

        /// <summary>
        /// Prefixes are tried in argument order, so a branch tag wins over a normal test case tag
        /// on the same scenario.
        /// </summary>
        private static KeyValuePair<string, int>? FindTestCaseIdFromPriorityTags(IEnumerable<Tag> tags, params string[] prefixes)
        {
            foreach (var prefix in prefixes.Where(p => p != null))
            {
                var testcaseId = FindTestCaseIdFromTags(prefix, tags);
                if (testcaseId != null)
                {
                    return new KeyValuePair<string, int>(prefix, testcaseId.Value);
                }
            }
            return null;
        }

        static int? FindTestCaseIdFromTags(string testCaseTagPrefix, IEnumerable<Tag> tags)
        {
            // The prefix is regex-escaped and the whole tag must match. With prefix 'tc',
            // '@tc:123' yields 123, but '@tc:12a' or '@tcx:1' do not match. The first matching tag
            // in sequence wins.
            var testCaseTagRe = new Regex($"^@{Regex.Escape(testCaseTagPrefix)}:(?<id>\\d+)$");
            foreach (var tag in tags)
            {
                var match = testCaseTagRe.Match(tag.Name);
                if (match.Success)
                    return int.Parse(match.Groups["id"].Value);
            }
            return null;
        }
        
        /// <summary>
        /// Only the first Examples block's header is read, and First() throws if the outline has no
        /// Examples.
        /// </summary>
        public static List<string> GetParams(ScenarioOutline scenarioOutline)
        {
            return scenarioOutline.Examples.First().TableHeader.Cells.Select(param => param.Value).ToList();
        }
        
        /// <summary>
        /// Maps each header cell to ToIdentifierCamelCase of itself. Duplicate header names make
        /// ToDictionary throw.
        /// </summary>
        public static Dictionary<string, string> CreateParamToIdentifierMapping(ScenarioOutline scenarioOutline)
        {
            return scenarioOutline.Examples.First()
                                  .TableHeader.Cells.Select(param => param.Value)
                                  .ToDictionary(param => param,
                                      param => param.ToIdentifierCamelCase());
        }

        public static Dictionary<string, string> CreateParamToMtmParamNameMapping(ScenarioOutline scenarioOutline)
        {
            return CreateParamToIdentifierMapping(scenarioOutline);
        }
    }
}
