using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Configuration;

namespace BelroDor.Synchronization
{
    /// <summary>
    /// Reads tags of the form <c>prefix:id;label</c> with the separators that the configuration sets
    /// (synchronization/tagPrefixSeparators and synchronization/linkLabelSeparator).
    /// </summary>
    public static class TagConfigurationServices
    {
        public static string GetLinkLabelSeparator(BelroDorConfiguration configuration) =>
            configuration.Synchronization.LinkLabelSeparator;

        /// <summary>
        /// The first configured prefix separator is the one used for new tags.
        /// </summary>
        public static string GetDefaultTagPrefixSeparator(BelroDorConfiguration configuration) =>
            configuration.Synchronization.TagPrefixSeparators[0];

        /// <summary>
        /// Matches any of the configured prefix separators.
        /// </summary>
        public static string GetTagPrefixSeparatorRe(BelroDorConfiguration configuration) =>
            "(?:" + string.Join("|", configuration.Synchronization.TagPrefixSeparators.Select(Regex.Escape)) + ")";

        public static string GetLinkLabelSeparatorRe(BelroDorConfiguration configuration)
        {
            var separator = GetLinkLabelSeparator(configuration);
            if (separator == ":")
                return @":(?!\/\/)"; // make sure :// is not part of the tag
            return Regex.Escape(separator);
        }

        /// <summary>
        /// The id stops at the first label separator; the label is null when the tag has none.
        /// </summary>
        public static bool TryParseTagName(string tagName, BelroDorConfiguration configuration, out string prefix, out string resourceId, out string resourceLabel)
        {
            var tagRe = new Regex(
                $@"^(?<prefix>\w+){GetTagPrefixSeparatorRe(configuration)}(?<resourceId>.*?)({GetLinkLabelSeparatorRe(configuration)}(?<resourceLabel>.*))?$");
            var tagMatch = tagRe.Match(tagName);
            if (!tagMatch.Success)
            {
                prefix = null;
                resourceId = null;
                resourceLabel = null;
                return false;
            }
            prefix = tagMatch.Groups["prefix"].Value;
            resourceId = tagMatch.Groups["resourceId"].Value;
            resourceLabel = tagMatch.Groups["resourceLabel"].Success ? tagMatch.Groups["resourceLabel"].Value : null;
            return true;
        }
    }
}
