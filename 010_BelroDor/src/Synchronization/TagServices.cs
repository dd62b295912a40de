/*
 * Reads sync-relevant information out of local artifact tags: the linked test case id, requirement
 * links, resource links, attachments, and the plain tags to send to the remote side. Prefix checks
 * go through MatchTagPrefix, which anchors the prefix at the start of the tag, requires the
 * configured separator, and returns the remainder as the value. Plain tag data is what is left
 * after removing tags with a known special prefix, tags that field updaters report as removed, and
 * tags outside the supported set. Attachment values resolve to files under a base folder, either
 * by glob or by path with an underscore-for-whitespace fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelroDor.Analyzing;
using BelroDor.IO;
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Shared;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Expressions;
using WorkItemIdentifier = BelroDor.Analyzing.WorkItemIdentifier;
using Path = BelroDor.IO.Path;

namespace BelroDor.Synchronization
{
    public partial class TagServices : ITagServices
    {
        private IBelroDorSettings _settings;
        private IFileSystem _fileSystem;

        // ReSharper disable once InconsistentNaming
        public const string DEFAULT_ATTACHMENT_TAG_PREFIX = "attachment";
        private const string IGNORED_TFS_TAG_PREFIX = "tfs";

        public TagServices(IBelroDorSettings _settings, IFileSystem _fileSystem)
        {
            this._settings = _settings;
            this._fileSystem = _fileSystem;
        }

        public IdLink? GetTestCaseLinkFromTags(IEnumerable<ILocalArtifactTag> tags)
        {
            // The callback fires when several tags share a test case prefix and aborts with an
            // error instead of picking one.
            var udKeyWithId = SharedBelroDorServices.FindTestCaseIdFromTags(tags.Select(t => t.Name), _settings.Configuration,
                (tagPrefix, testCaseLinkTags) =>
                {
                    throw new BelroDorException(ErrorCode.SyncMultipleTestCaseTagsWithSamePrefix,
                        $"The local test case contains multiple tags with the same '{tagPrefix}' prefix.");
                });

            if (!udKeyWithId.HasValue)
            {
                return null;
            }

            // The found pair's Value becomes the existing test case id, and its Key is passed
            // along with it.
            return new IdLink(TestCaseIdentifier.CreateExisting(udKeyWithId.Value.Value), udKeyWithId.Value.Key);
        }

        public ResourceLink? GetRequirementLinkFromTags(IEnumerable<ILocalArtifactTag> tags, RequirementSynchronizationSpecification requirementSynchronization)
        {
            // Stays null when no branch prefix is configured, which sends the code into the plain
            // prefix lookup below.
            LinkData[]? refs = null!;
            var tagsArr = tags.ToArray();
            string? usedTag = null;

            if (requirementSynchronization.BranchTagPrefix != null)
            {
                usedTag = requirementSynchronization.BranchTagPrefix;
                refs = GetLinkDataFromTags(
                    tagsArr,
                    [new ResourceLinkSpecification(
                        requirementSynchronization.BranchTagPrefix, null, false, null, null,
                        usesBranchReference: true)]);
            }

            // The plain TagPrefix is the fallback whenever the branch prefix is unset or matched
            // no tag; usedTag follows whichever prefix produced refs, so the error message and the
            // link name that prefix.
            if (refs == null || refs.Length == 0)
            {
                usedTag = requirementSynchronization.TagPrefix;
                refs = GetLinkDataFromTags(
                    tagsArr,
                    [new ResourceLinkSpecification(
                        requirementSynchronization.TagPrefix, null, false, null, null,
                        usesBranchReference: true)]);
            }

            if (refs.Length == 0)
            {
                return null;
            }

            // More than one match is ambiguous: for example, two tags that both carry TagPrefix
            // give two refs, and the method throws rather than choosing one.
            if (refs.Length > 1)
            {
                throw new BelroDorException(
                    ErrorCode.SyncArtifactContainsMultipleTagsWithIdPrefix,
                    $"The artifact contains multiple tags with the same '{usedTag}' prefix.");
            }

            var linkData = refs[0];
            // The link target is the tag value as a work item identifier, labelled with the prefix
            // that matched, and it keeps the source tag.
            return new ResourceLink(
                linkData.WorkItemIdentifier!.ToString()!,
                "__workItem",
                usedTag!,
                null,
                linkData.SourceTag!);
        }

        public string[] GetTagData(IArtifactSyncContext artifactSyncContext)
        {
            return GetTagDataInternal(artifactSyncContext.LocalArtifact, artifactSyncContext);
        }

        public string[] GetNotSupportedLocalTags(IArtifactSyncContext artifactSyncContext)
        {
            // Without a supported-tags filter every tag counts as supported, so none are reported.
            if (_settings.SupportedLocalTags == null)
            {
                return [];
            }

            // Only tags left after removing special prefixes are checked, so id, link and
            // attachment tags are not reported as unsupported.
            return
                GetTagNamesWithoutIgnoredPrefixes(artifactSyncContext.LocalArtifact)
                    .Where(t =>
                        !_settings.SupportedLocalTags.Evaluate(t)).ToArray();
        }

        public string[] GetRemovedTags(IArtifactSyncContext artifactSyncContext)
        {
            // Each field updater contributes its removed tags; a null answer counts as none.
            return _settings.FieldUpdaters
                .SelectMany(fu => fu.GetRemovedTags(artifactSyncContext) ?? [])
                .ToArray();
        }

        private IEnumerable<string> GetTagNamesWithoutIgnoredPrefixes(ILocalArtifact localArtifact)
        {
            // Collects the prefixes whose tags carry ids, links or attachments rather than plain
            // tags; attachment prefixes count only while attachment sync is enabled.
            var ignoredPrefixes = (new[] { _settings.TestCaseTagPrefix, this._settings.BranchTagPrefix, IGNORED_TFS_TAG_PREFIX }.Where(p => p != null)
                    .Concat(this._settings.ResourceLinkSpecifications.Select(p => p.Prefix))
                    .Concat(!this._settings.Configuration.Synchronization.Attachments.Enabled ? Enumerable.Empty<string>() : GetAttachmentTagPrefixes())
                    .Concat(this._settings.RequirementSynchronizations.Select(rs => rs.TagPrefix))
                    .Concat(_settings.RequirementSynchronizations.Select(rs => rs.BranchTagPrefix).Where(p => p != null)))
                .ToArray();

            // A tag is dropped only when one of these prefixes followed by the configured
            // separator starts it.
            return localArtifact.Tags.Select(t => t.Name).Where(t => !ignoredPrefixes.Any(ignoredPrefix => IsTagPrefixedWith(t, ignoredPrefix)));
        }

        private string[] GetTagDataInternal(ILocalArtifact localArtifact, IArtifactSyncContext artifactSyncContext)
        {
            var testCaseTags = GetTagNamesWithoutIgnoredPrefixes(localArtifact);

            // A null context skips the removed-tags step.
            if (artifactSyncContext != null)
            {
                var removedTags = GetRemovedTags(artifactSyncContext);
                // Except also removes duplicate tag names from the result.
                testCaseTags = testCaseTags.Except(removedTags);
            }

            // With a supported-tags filter, only the tags it accepts are returned.
            if (_settings.SupportedLocalTags != null)
            {
                testCaseTags = testCaseTags.Where(t => _settings.SupportedLocalTags.Evaluate(t));
            }

            return testCaseTags.ToArray();
        }

        private string[] GetAttachmentTagPrefixes()
        {
            var attachments = _settings.Configuration.Synchronization.Attachments;

            // A null or empty TagPrefixes list falls back to the default attachment prefix.
            return attachments.TagPrefixes?.Length > 0 ? attachments.TagPrefixes : new[] { DEFAULT_ATTACHMENT_TAG_PREFIX };
        }

        public LinkData[] GetLinkData(
            IArtifactSyncContext artifactSyncContext,
            IEnumerable<ResourceLinkSpecification> linkSpecifications)
        {
            // Public entry point that warns through the command's tracer whenever a matched spec
            // uses a relationship type inherited from test case links.
            return GetLinkDataInternal(artifactSyncContext.LocalArtifact,
                linkSpecifications,
                (tag, spec) => artifactSyncContext.CommandContext.Tracer.TraceWarning(WarningCode.SyncInheritedLinkRelationship, $"The tag '{tag.GetNameWithAt()}' defines a link of relationship '{spec.Type}', that is defined for Test Case links, but it is used on a requirement. Override the link type for the requirement using the configuration setting 'customizations/requirementSynchronization/requirements[]/links[]/relationship'. See https://links.example/warnings/w5142 for details.", null, null, null, artifactSyncContext));
        }

        private LinkData[] GetLinkDataInternal(
            ILocalArtifact localArtifact, 
            IEnumerable<ResourceLinkSpecification> linkSpecifications,
            Action<ILocalArtifactTag, ResourceLinkSpecification>? onUsingInheritedType = null)
        {
            return GetLinkDataFromTags(localArtifact.Tags, linkSpecifications, onUsingInheritedType);
        }

        private LinkData[] GetLinkDataFromTags(
            IEnumerable<ILocalArtifactTag> tags, 
            IEnumerable<ResourceLinkSpecification> linkSpecifications,
            Action<ILocalArtifactTag, ResourceLinkSpecification>? onUsingInheritedType = null)
        {
            // Results are ordered by specification first and then by tag; tags that do not match a
            // spec produce null and are dropped.
            return linkSpecifications.SelectMany(p =>
                    tags.Select(t => GetLinkDataFromTag(t, p, onUsingInheritedType))
                        .Where(l => l != null)
                )
                .ToArray()!;
        }

        public bool TryParseTagName(string tagName, out string? prefix, out string? resourceId, out string? resourceLabel)
        {
            return TagConfigurationServices.TryParseTagName(tagName, _settings.Configuration, out prefix, out resourceId, out resourceLabel);
        }

        private bool IsTagPrefixedWith(string tag, string prefix)
        {
            return MatchTagPrefix(tag, prefix).success;
        }

        private (bool success, string? rest) MatchTagPrefix(string tag, string prefix)
        {
            // The regex is rebuilt on each call: the escaped prefix anchored at the tag start,
            // followed by the configured separator pattern.
            var regex = new Regex("^" + Regex.Escape(prefix) + TagConfigurationServices.GetTagPrefixSeparatorRe(_settings.Configuration));
            var m = regex.Match(tag);
            // The remainder is everything after the whole match; e.g. with a separator pattern
            // matching ':', tag 'attachment:a.png' and prefix 'attachment' give (true, 'a.png'),
            // and a failed match gives (false, null).
            return (m.Success, m.Success ? tag.Substring(m.Length) : null);
        }

        public AttachedFileData[] GetAttachedFileData(ILocalArtifact localArtifact, LocalArtifactAnalyzerArgs args)
        {
            if (!_settings.Configuration.Synchronization.Attachments.Enabled)
            {
                return Array.Empty<AttachedFileData>();
            }

            var attachmentTagPrefixes = GetAttachmentTagPrefixes();

            // Relative attachment values resolve against the configured base folder, else the
            // folder from GetSourceFileFolderForAttachments, else the current directory.
            var baseFolder = _settings.Configuration.Synchronization.Attachments.BaseFolder ??
                             GetSourceFileFolderForAttachments(args) ??
                             args.CommandContext.FileSystem.Directory.GetCurrentDirectory();

            // Each attachment prefix is matched against every tag; one match may expand to several
            // files, and each file is labelled with the prefix that found it.
            return attachmentTagPrefixes.SelectMany(prefix => localArtifact.Tags
                    .Select(t => MatchTagPrefix(t.Name, prefix))
                    .Where(tagMatch => tagMatch.success)
                    .Select(tagMatch => tagMatch.rest!).SelectMany(tagValue => GetFilesToAttach(tagValue, baseFolder, args.CommandContext.FileSystem))
                    .Select(filePath => new AttachedFileData
                    {
                        Name = IO.Path.GetFileName(filePath),
                        FilePath = filePath,
                        Label = prefix
                    }))
                .ToArray();
        }

        private IEnumerable<string> GetFilesToAttach(string tagValue, string baseFolder, IFileSystem fileSystem)
        {
            // A glob value yields the files that match under the base folder, possibly none,
            // without raising an error.
            if (this._fileSystem.GlobMatcher.IsGlob(tagValue))
            {
                foreach (var matchedFilePath in this._fileSystem.GlobMatcher.GetFiles(baseFolder, tagValue))
                {
                    yield return matchedFilePath;
                }

                yield break;
            }

            // A plain value is combined with the base folder and made absolute.
            var filePath = fileSystem.Path.GetFullPath(Path.Combine(baseFolder, tagValue));

            // When a path with underscores does not exist, the underscores may stand for
            // whitespace, so a fuzzy search is tried; if that finds nothing, the original path is
            // kept.
            if (tagValue.Contains("_") &&
                !fileSystem.File.Exists(filePath))
            {
                filePath = FixFilePathWhitespaces(baseFolder, tagValue, fileSystem) ?? filePath;
            }

            // Because this is an iterator, the missing-file error surfaces only when the caller
            // enumerates, here during ToArray in GetAttachedFileData.
            if (!fileSystem.File.Exists(filePath))
            {

                throw new BelroDorException(ErrorCode.SyncAttachedFileNotFound,
                    $"Unable to attach file: Could not find file '{filePath}'. Did you forget to set the base folder for attached files using the 'synchronization/attachments/baseFolder' setting in the belrodor.json configuration file?");
            }

            yield return filePath;
        }

        private string? FixFilePathWhitespaces(string baseFolder, string tagValue, IFileSystem fileSystem)
        {
            // Without an existing base folder there is nothing to search.
            if (!fileSystem.Directory.Exists(baseFolder))
            {
                return null;
            }

            // Builds a case-insensitive pattern anchored at the path end that starts with a
            // directory separator, so it matches whole file names; each underscore accepts
            // whitespace or an underscore. For example, 'my_file.png' matches '.../docs/My
            // File.png' but not '.../amy file.png'.
            var fileNameRe = new Regex(Regex.Escape(
                    Path.DirectorySeparatorChar + PlatformHelper.NormalizeDirectorySeparators(tagValue)).
                Replace("_", @"[\s_]") + "$", RegexOptions.IgnoreCase);

            // Searches every subdirectory and returns the first matching file in enumeration
            // order, or null.
            return fileSystem.Directory.EnumerateFiles(baseFolder, "*", SearchOption.AllDirectories).
                FirstOrDefault(filePath => fileNameRe.IsMatch(filePath));
        }

        private LinkData? GetLinkDataFromTag(
            ILocalArtifactTag tag, 
            ResourceLinkSpecification linkSpec,
            Action<ILocalArtifactTag, ResourceLinkSpecification>? onUsingInheritedType = null)
        {
            var fullTagName = tag.Name;
            var (success, rest) = MatchTagPrefix(fullTagName, linkSpec.Prefix);

            if (!success)
            {
                return null;
            }

            var linkTagValue = rest!;

            // A label separator in the value marks where the label begins; only the part before it
            // is the id.
            var label = Regex.Match(linkTagValue, TagConfigurationServices.GetLinkLabelSeparatorRe(_settings.Configuration));

            if (label.Success)
            {
                linkTagValue = linkTagValue.Substring(0, label.Index);
            }

            // A tag with a prefix but no id, or with only a label, yields no link.
            if (string.IsNullOrWhiteSpace(linkTagValue))
            {
                return null;
            }

            // A link template turns the id into the external id by replacing {id}, e.g. template
            // 'REQ-{id}' with value '42' gives 'REQ-42'; without a template the value itself is
            // used.
            var externalId = !string.IsNullOrWhiteSpace(linkSpec.LinkTemplate) ? linkSpec.LinkTemplate.Replace("{id}", linkTagValue) : linkTagValue;

            if (linkSpec.UsesInheritedType)
            {
                // Inherited relationship types are only reported through the optional callback;
                // the link is still created.
                onUsingInheritedType?.Invoke(tag, linkSpec);
            }

            return new LinkData(GenericWorkItemIdentifier.CreateExisting(externalId), linkSpec.Type, linkSpec.Tracked, linkSpec.TargetType)
            {
                SourceTag = tag,
            };
        }
    }
}
