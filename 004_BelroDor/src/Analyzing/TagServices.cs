/*
 * Interprets a local test case's tags using the injected sync settings. It finds the linked test
 * case id, filters the tags down to the plain tags that get synchronized, turns link-prefixed tags
 * into work item link data, and resolves attachment-prefixed tags to files on disk. Every prefix
 * check goes through MatchTagPrefix, which builds a regex from the escaped prefix and the
 * configured prefix separator pattern, so all prefix recognition follows the same configuration.
 * The settings object is the only state, and it is read on every call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Language;
using BelroDor.Parsing;
using BelroDor.Shared;
using BelroDor.Synchronization;
using BelroDor.Utils;

namespace BelroDor.Analyzing
{
    public class TagServices : ITagServices
    {
        /// <summary>
        /// Used as the only attachment prefix when the configuration lists none; see
        /// GetAttachmentTagPrefixes.
        /// </summary>
        public const string DEFAULT_ATTACHMENT_TAG_PREFIX = "attachment";

        // we collect this tag prefix to be able to remove it from the list of custom tags (#306)
        private const string IGNORED_TFS_TAG_PREFIX = "tfs"; 

        private readonly ISyncSettings _settings;

        public TagServices(ISyncSettings settings)
        {
            _settings = settings;
        }

        public TestCaseLink GetTestCaseLinkFromTags(IEnumerable<ILocalTestCaseTag> tags)
        {
            // The callback runs when several tags share a test case prefix, and throwing here
            // aborts instead of picking one id. A null result means no id tag; otherwise the
            // pair's Value is the id and its Key becomes the second TestCaseLink argument.
            var testCaseId = SharedBelroDorServices.FindTestCaseIdFromTags(tags.Select(t => t.Name), _settings.Configuration,
                (tagPrefix, tagValues) =>
                {
                    throw new BelroDorException(
                        $"The local test case contains multiple tags with the same '{tagPrefix}' prefix.");
                });
            if (testCaseId == null)
                return null;

            return new TestCaseLink(TestCaseIdentifier.CreateExisting(testCaseId.Value.Value), testCaseId.Value.Key);
        }

        public bool DoesSatisfyCondition(ILocalTestCase localTestCase, ITagExpression condition, bool satisfyWhenNull)
        {
            // A null condition returns satisfyWhenNull instead of being evaluated.
            return condition.EvaluateWithDefault(localTestCase.Tags, satisfyWhenNull);
        }


        public string[] GetTagData(ITestCaseSyncContext testCaseSyncContext)
        {
            return GetTagDataInternal(testCaseSyncContext.LocalTestCase, testCaseSyncContext);
        }

        private string[] GetTagDataInternal(ILocalTestCase localTestCase, ITestCaseSyncContext testCaseSyncContext)
        {
            // The branch and test case prefixes are skipped when null. Attachment prefixes are
            // excluded only while attachments are enabled, so with attachments off, attachment
            // tags stay in the plain tag list.
            var ignoredPrefixes = (new[] {_settings.TestCaseTagPrefix, _settings.BranchTagPrefix, IGNORED_TFS_TAG_PREFIX}).Where(p => p != null)
                .Concat(_settings.WorkItemLinkPrefixes.Select(p => p.Prefix))
                .Concat(_settings.Configuration.Synchronization.Attachments.Enabled ? GetAttachmentTagPrefixes() : Enumerable.Empty<string>())
                .ToArray();

            // A tag is dropped only when an ignored prefix is followed by a separator match, so a
            // bare tag equal to a prefix is kept.
            var allTags = localTestCase.Tags.Select(t => t.Name)
                .Where(t => !ignoredPrefixes.Any(ignoredPrefix => IsTagPrefixedWith(t, ignoredPrefix)));

            if (testCaseSyncContext != null)
            {
                // A field updater returning null counts as removing nothing.
                var removedCustomTags = _settings.FieldUpdaters.SelectMany(fu => fu.GetRemovedTags(testCaseSyncContext) ?? Array.Empty<string>()).ToArray();
                // Except also collapses duplicate tag names, so duplicates are removed only when a
                // context is present.
                allTags = allTags.Except(removedCustomTags);
            }

            if (_settings.SupportedLocalTags != null)
            {
                // Each tag is evaluated alone as a one-element set, so a tag survives only if the
                // expression accepts it in isolation.
                allTags = allTags.Where(t =>  _settings.SupportedLocalTags.Evaluate(new[] { t }, null));
            }

            return allTags.ToArray();
        }

        private string[] GetAttachmentTagPrefixes()
        {
            // A null or empty TagPrefixes array falls back to the default prefix.
            return _settings.Configuration.Synchronization.Attachments.TagPrefixes is { Length: > 0 } tagPrefixes
                ? tagPrefixes
                : new[] { DEFAULT_ATTACHMENT_TAG_PREFIX };
        }

        public LinkData[] GetLinkData(ILocalTestCase localTestCase)
        {
            return GetLinkData(localTestCase, _settings.WorkItemLinkPrefixes);
        }

        public LinkData[] GetLinkData(ILocalTestCase localTestCase, IEnumerable<WorkItemLinkSpecification> linkSpecifications)
        {
            // Results are grouped by specification, and a tag that matches several specifications
            // yields one link per specification.
            return linkSpecifications
                .SelectMany(p => localTestCase.Tags.Select(t => GetLinkDataFromTag(t, p)).Where(l => l != null))
                .ToArray();
        }

        public bool TryParseTagName(string tagName, out string prefix, out string artifactId, out string artifactLabel)
        {
            var tagRe = new Regex(
                $@"^(?<prefix>\w+){SharedBelroDorServices.GetTagPrefixSeparatorRe(_settings.Configuration)}(?<artifactId>.*?)({GetLinkLabelSeparatorRe()}(?<artifactLabel>.*))?$");
            Match tagMatch = tagRe.Match(tagName);
            if (!tagMatch.Success)
            {
                prefix = null;
                artifactId = null;
                artifactLabel = null;
                return false;
            }
            prefix = tagMatch.Groups["prefix"].Value;
            artifactId = tagMatch.Groups["artifactId"].Value;
            // The label is null when no separator is present, which is distinct from an empty
            // label after a trailing separator.
            artifactLabel = tagMatch.Groups["artifactLabel"].Success ? tagMatch.Groups["artifactLabel"].Value : null;
            return true;
        }

        private bool IsTagPrefixedWith(string tag, string prefix)
        {
            return MatchTagPrefix(tag, prefix).isMatch;
        }
        private (bool isMatch, string tagValue) MatchTagPrefix(string tag, string prefix)
        {
            // The pattern is anchored only at the start, and because the match begins at index 0,
            // its length is exactly where the tag value starts.
            var tagRe = new Regex($@"^{Regex.Escape(prefix)}{SharedBelroDorServices.GetTagPrefixSeparatorRe(_settings.Configuration)}");
            Match tagMatch = tagRe.Match(tag);
            return (tagMatch.Success, tagMatch.Success ? tag.Substring(tagMatch.Length) : null);
        }

        public AttachedFileData[] GetAttachedFileData(ILocalTestCase scenarioLocalTestCase, LocalTestCaseAnalyzerArgs args)
        {
            if (!_settings.Configuration.Synchronization.Attachments.Enabled)
            {
                return Array.Empty<AttachedFileData>();
            }

            var tagPrefixes = GetAttachmentTagPrefixes();

            // Base folder priority is the configured folder, then the folder of the scenario's
            // source file, then the process working directory.
            var baseFolder = _settings.Configuration.Synchronization.Attachments.BaseFolder ??
                             GetSourceFileFolder(args) ?? Directory.GetCurrentDirectory();

            // Label records which prefix matched, so a tag matching several prefixes attaches the
            // same files once per prefix.
            return tagPrefixes
                .SelectMany(prefix => scenarioLocalTestCase.Tags
                    .Select(t => MatchTagPrefix(t.Name, prefix))
                    .Where(tagMatch => tagMatch.isMatch)
                    .Select(tagMatch => tagMatch.tagValue)
                    .SelectMany(tagValue => GetFilesToAttach(tagValue, baseFolder))
                    .Select(filePath => new AttachedFileData
                    {
                        Name = Path.GetFileName(filePath),
                        FilePath = filePath,
                        Label = prefix
                    }))
                .ToArray();
        }

        private IEnumerable<string> GetFilesToAttach(string tagValue, string baseFolder)
        {
            // Glob values are matched case-insensitively under the base folder, and zero matches
            // yields nothing without error, unlike a literal path.
            if (tagValue.Contains("*"))
            {
                var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
                matcher.AddInclude(tagValue);
                var matchingFilePaths = matcher.GetResultsInFullPath(baseFolder);
                foreach (var matchedFilePath in matchingFilePaths)
                {
                    yield return matchedFilePath;
                }
            }
            else
            {
                // If tagValue is rooted, Path.Combine returns it unchanged and the base folder is
                // ignored.
                var filePath = Path.GetFullPath(Path.Combine(baseFolder, tagValue));
                // The underscore search runs only after the literal path is missing, so an
                // existing file with real underscores always wins.
                if (tagValue.Contains("_") && !File.Exists(filePath))
                    // workaround: underscores can use used to escape whitespaces in tags (#148)
                    filePath = FixFilePathWhitespaces(baseFolder, tagValue) ?? filePath;

                // Because this is an iterator, the exception surfaces when the sequence is
                // enumerated, which is the ToArray in GetAttachedFileData.
                if (!File.Exists(filePath))
                    throw new BelroDorException(
                        $"Unable to attach file: Could not find file '{filePath}'. Did you forget to set the base folder for attached files using the 'synchronization/attachments/baseFolder' setting in the belrodor.json configuration file?");

                yield return filePath;
            }
        }

        private string FixFilePathWhitespaces(string baseFolder, string tagValue)
        {
            if (!Directory.Exists(baseFolder))
                return null;

            // The pattern requires a directory separator plus the tag value at the end of the
            // path, with each underscore matching whitespace or an underscore. For example,
            // "docs/my_file.txt" matches "docs/my file.txt" under the base folder.
            var fileNameRe = new Regex(
                Regex.Escape(Path.DirectorySeparatorChar + tagValue.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar))
                    .Replace("_", @"[\s_]") + "$", RegexOptions.IgnoreCase);
            // The whole tree is searched recursively and the first hit is returned, so the result
            // depends on enumeration order when several files match.
            return Directory.GetFiles(baseFolder, "*", SearchOption.AllDirectories).FirstOrDefault(filePath => fileNameRe.IsMatch(filePath));
        }

        private string GetSourceFileFolder(LocalTestCaseAnalyzerArgs args)
        {
            // Without a project-relative path, null is returned so the caller falls through to the
            // working directory.
            if (args.TestCaseSyncContext.SourceFile?.ProjectRelativePath == null)
                return null;
            
            return Path.GetDirectoryName(Path.Combine(args.TestCaseSyncContext.BddProject.ProjectFolder,
                args.TestCaseSyncContext.SourceFile.ProjectRelativePath));
        }

        private string GetLinkLabelSeparatorRe()
        {
            var sep = GetLinkLabelSeparator(_settings.Configuration);
            // A plain colon gets a negative lookahead so that "://" in URLs is not taken as a
            // label separator; any other separator is escaped literally.
            if (sep == ":")
                return @":(?!\/\/)"; // make sure :// is not part of the tag
            return Regex.Escape(sep);
        }

        internal static string GetLinkLabelSeparator(BelroDorConfiguration configuration) => configuration.Customizations.SynchronizeLinkedArtifactTitles.LinkLabelSeparator ?? ":";

        /// <summary>
        /// This requires at least one configured separator, because indexing an empty array throws.
        /// </summary>
        internal static string GetDefaultTagPrefixSeparator(BelroDorConfiguration configuration) =>
            configuration.Synchronization.TagPrefixSeparators[0];

        private LinkData GetLinkDataFromTag(ILocalTestCaseTag tag, WorkItemLinkSpecification linkSpec)
        {
            var tagName = tag.Name;
            var (isMatch, tagValue) = MatchTagPrefix(tagName, linkSpec.Prefix);
            if (!isMatch)
                return null;

            // Only the first label separator matters: everything from it onward is dropped, so
            // "123:Fix login" yields "123".
            var idAlbeLabelMatch = Regex.Match(tagValue, GetLinkLabelSeparatorRe());
            if (idAlbeLabelMatch.Success)
                tagValue = tagValue.Substring(0, idAlbeLabelMatch.Index);

            // A tag with a prefix but no id, such as one ending right after the separator,
            // produces no link.
            if (string.IsNullOrWhiteSpace(tagValue))
                return null;
            
            // Replace substitutes every "{id}" occurrence in the template; with no template, the
            // bare id is the link target.
            var linkTarget = !string.IsNullOrWhiteSpace(linkSpec.LinkTemplate) ? linkSpec.LinkTemplate.Replace("{id}", tagValue) : tagValue;
            return new LinkData(GenericWorkItemIdentifier.CreateExisting(linkTarget), linkSpec.Type, true)
            {
                SourceTag = tag
            };
        }
    }
}
