using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using BelroDor.Configuration;
using BelroDor.Synchronization;

namespace BelroDor.Shared
{
    public static class SharedBelroDorServices
    {
        /// <summary>
        /// Splits a project URL into the server (collection) URL and the URL-decoded project name,
        /// its last segment.
        /// </summary>
        public static void ParseTfsProjectUrl(string tfsProjectUrl, out string tfsCollectionUrl, out string projectName)
        {
            var uri = tfsProjectUrl.TrimEnd('/');
            var lastSlashIdx = uri.LastIndexOf('/');
            if (lastSlashIdx < 0)
                throw new InvalidOperationException("Unable to parse Azure DevOps project URL: " + tfsProjectUrl);

            tfsCollectionUrl = uri.Substring(0, lastSlashIdx);
            projectName = WebUtility.UrlDecode(uri.Substring(lastSlashIdx + 1));
        }

        /// <summary>
        /// The test case ID from the test case tags (<c>@tc:123</c>), paired with the prefix that
        /// gave it. A branch tag ID wins over a plain test case tag ID; several IDs under one prefix
        /// are reported to <paramref name="onDuplicates"/> and the first is taken.
        /// </summary>
        public static KeyValuePair<string, string>? FindTestCaseIdFromTags(IEnumerable<string> tags, BelroDorConfiguration config, Action<string, string[]> onDuplicates = null)
        {
            var branchTagPrefix = config.Customizations.BranchTag.Enabled ? config.Customizations.BranchTag.Prefix : null;
            var testCaseTagPrefix = config.Synchronization.TestCaseTagPrefix;
            var tagsArray = tags.ToArray();
            foreach (var prefix in new[] { branchTagPrefix, testCaseTagPrefix }.Where(p => p != null))
            {
                var id = FindTestCaseIdFromTags(prefix, TagConfigurationServices.GetTagPrefixSeparatorRe(config), tagsArray, onDuplicates);
                if (id != null)
                    return new KeyValuePair<string, string>(prefix, id);
            }
            return null;
        }

        private static string FindTestCaseIdFromTags(string testCaseTagPrefix, string separatorRe, string[] tags, Action<string, string[]> onDuplicates)
        {
            // The whole tag must be "<prefix><separator><digits>", e.g. "tc:123" but not "tc:12a".
            var tcRe = new Regex(@"^" + Regex.Escape(testCaseTagPrefix) + separatorRe + @"(?<id>\d+)$");
            var ids = tags
                .Select(tag => tcRe.Match(tag))
                .Where(match => match.Success)
                .Select(match => match.Groups["id"].Value)
                .ToArray();

            if (ids.Length == 0)
                return null;
            if (ids.Length > 1)
                onDuplicates?.Invoke(testCaseTagPrefix, ids);
            return ids[0];
        }
    }
}
