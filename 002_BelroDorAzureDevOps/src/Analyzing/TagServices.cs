/*
 * Reads BelroDor information out of local test case tags using the sync settings it keeps for its
 * whole lifetime: the existing test case link, the plain tags to copy to the work item, links to
 * other work items, and files to attach. GetTagData removes tags whose prefixes the other readers
 * use, so id, branch and link tags never reach the work item's tag list; attachment tags are
 * removed only while attachments are enabled. Link and attachment tags have the form prefix:value,
 * with the colon appended before matching. Attachment lookups use the file system and throw
 * BelroDorException when a named file is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Shared;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Analyzing;

/// <summary>
/// Analyzes the tags of a feature file, scenario or rule from BelroDor's perspective.
/// </summary>
public class TagServices : ITagServices
{
    /// <summary>
    /// Prefix used for attachment tags when the configuration lists none.
    /// </summary>
    public const string DEFAULT_ATTACHMENT_TAG_PREFIX = "attachment";
    private readonly ISyncSettings _settings;

    public TagServices(ISyncSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Only tag names go to the shared lookup, and its callback throws when two tags share a
    /// prefix, so duplicate id tags stop the run. A null result means there is no id tag, so there
    /// is no link.
    /// </summary>
    public TestCaseLink GetTestCaseLinkFromTags(IEnumerable<ILocalTestCaseTag> tags)
    {
        var testCaseTagData = SharedBelroDorServices.FindTestCaseIdFromTags(tags.Select(t => t.Name), _settings.Configuration, (tagPrefix, _) => throw new BelroDorException($"The local test case contains multiple tags with the same '{tagPrefix}' prefix."));
        if (testCaseTagData == null) return null;

        return new TestCaseLink(TestCaseIdentifier.CreateExisting(testCaseTagData.Value.Value), testCaseTagData.Value.Key);
    }

    public bool DoesSatisfyCondition(ILocalTestCase localTestCase, ITagExpression condition, bool satisfyWhenNull)
    {
        return condition.EvaluateWithDefault(localTestCase.Tags, satisfyWhenNull);
    }

    public string[] GetTagData(ILocalTestCase localTestCase)
    {
        // Known prefixes are the test case id prefix, the branch prefix and the literal 'tfs',
        // with unset (null) ones dropped, plus every work item link prefix.
        var knownPrefixes = new[] { _settings.TestCaseTagPrefix, _settings.BranchTagPrefix, "tfs" }
            .Where(p => p != null)
            .Concat(_settings.WorkItemLinkPrefixes.Select(p => p.Prefix));
        var ignoredNamespaces = knownPrefixes
            .Concat(_settings.Configuration.Synchronization.Attachments.Enabled
                ? GetAttachmentTagPrefixes()
                : Enumerable.Empty<string>());
        // A colon is appended so that only prefixed tags are dropped: with prefix 'tc', 'tc:123'
        // is removed, but 'tc' alone and 'tcx:1' are kept.
        var ignoredPrefixes = ignoredNamespaces.Select(t => t + ":").ToArray();
        var tagData = localTestCase.Tags
            .Select(t => t.Name)
            .Where(t => !ignoredPrefixes.Any(t.StartsWith));
        // Each remaining tag is tested on its own as a one-element list; when the filter is null,
        // every tag is kept.
        if (_settings.SupportedLocalTags != null)
            tagData = tagData.Where(t => _settings.SupportedLocalTags.Evaluate([t]));
        return tagData.ToArray();
    }

    private string[] GetAttachmentTagPrefixes()
    {
        var tagPrefixes = _settings.Configuration.Synchronization.Attachments.TagPrefixes;
        // A null or empty list falls back to the single default prefix.
        return tagPrefixes is null or { Length: 0 }
            ? [DEFAULT_ATTACHMENT_TAG_PREFIX]
            : tagPrefixes;
    }

    public LinkData[] GetLinkData(ILocalTestCase localTestCase)
    {
        return GetLinkData(localTestCase, _settings.WorkItemLinkPrefixes);
    }

    /// <summary>
    /// Results are grouped first by specification order, then by tag order; a tag that matches
    /// several specifications yields one LinkData for each match.
    /// </summary>
    public LinkData[] GetLinkData(ILocalTestCase localTestCase, IEnumerable<WorkItemLinkSpecification> linkSpecifications)
    {
        return linkSpecifications
             .SelectMany(p =>
                 localTestCase.Tags
                     .Select(t => GetLinkDataFromTag(t, p))
                     .Where(l => l != null))
             .ToArray();
    }

    public AttachedFileData[] GetAttachedFileData(ILocalTestCase scenarioLocalTestCase, LocalTestCaseAnalyzerArgs args)
    {
        // With attachments off, no tag is read and no file is checked.
        if (!_settings.Configuration.Synchronization.Attachments.Enabled)
            return [];

        var attachmentTagPrefixes = GetAttachmentTagPrefixes();

        // The base folder is the configured folder, then the feature file's folder, and last the
        // process's current directory.
        var baseFolder = _settings.Configuration.Synchronization.Attachments.BaseFolder ??
                         GetSourceFileFolder(args) ??
                         Directory.GetCurrentDirectory();

        // The label is the prefix that matched, and the tag value is the relative path or glob
        // after 'prefix:'. ToArray forces the lazy GetFilesToAttach, so a missing file throws from
        // this call.
        return attachmentTagPrefixes.SelectMany(prefix =>
                (from tag in scenarioLocalTestCase.Tags
                       where tag.Name.StartsWith(prefix + ":")
                       let tagValue = tag.Name.Substring(prefix.Length + 1)
                       from filePath in GetFilesToAttach(tagValue, baseFolder)
                       select new AttachedFileData
                       {
                           Name = Path.GetFileName(filePath),
                           FilePath = filePath,
                           Label = prefix
                       }))
            .ToArray();
    }

    private IEnumerable<string> GetFilesToAttach(string tagValue, string baseFolder)
    {
        // Any '*' switches to globbing: matching ignores case, results are full paths, and no
        // match adds nothing instead of throwing.
        if (tagValue.Contains("*"))
        {
            var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
            matcher.AddInclude(tagValue);
            foreach (var file in matcher.GetResultsInFullPath(baseFolder))
                yield return file;
        }
        else
        {
            string filePath = Path.GetFullPath(Path.Combine(baseFolder, tagValue));

            // Underscores may stand for spaces, so an exact miss is retried with a loose search;
            // if that returns null, the exact path is kept and then fails the existence check.
            if (tagValue.Contains("_") && !File.Exists(filePath))
            {
                filePath = FixFilePathWhitespaces(baseFolder, tagValue) ?? filePath;
            }

            if (!File.Exists(filePath))
                throw new BelroDorException($"Unable to attach file: Could not find file '{filePath}'. Did you forget to set the base folder for attached files using the 'synchronization/attachments/baseFolder' setting in the belrodor.json configuration file?");

            yield return filePath;
        }
    }

    /// <summary>
    /// Searches every file under baseFolder, recursively, and returns the first whose path ends
    /// with a separator plus tagValue, ignoring case. Alternate separators are first turned into
    /// the platform separator, and the leading separator stops 'file.txt' from matching
    /// 'myfile.txt'. Example: 'docs/my_file.txt' matches a path ending in docs, a separator and 'My
    /// file.txt'. Returns null when the folder is missing or nothing matches.
    /// </summary>
    private string FixFilePathWhitespaces(string baseFolder, string tagValue)
    {
        if (!Directory.Exists(baseFolder))
            return null;

        var directorySeparatorChar = Path.DirectorySeparatorChar;

        // in Gherkin, whitespace may be replaced with underscore (_), so we match it loosely
        var fileNameRe = new Regex(Regex.Escape($"{directorySeparatorChar}{tagValue.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)}").Replace("_", "[\\s_]") + "$", RegexOptions.IgnoreCase);

        var files = Directory.GetFiles(baseFolder, "*", SearchOption.AllDirectories);

        return files.FirstOrDefault(filePath => fileNameRe.IsMatch(filePath));
    }

    /// <summary>
    /// Returns null unless the context's source file has a project-relative path; otherwise returns
    /// the directory of that path joined to the project folder.
    /// </summary>
    private string GetSourceFileFolder(LocalTestCaseAnalyzerArgs args)
    {
        if (args.TestCaseSyncContext.SourceFile?.ProjectRelativePath == null)
            return null;

        return Path.GetDirectoryName(Path.Combine(args.TestCaseSyncContext.BddProject.ProjectFolder, args.TestCaseSyncContext.SourceFile.ProjectRelativePath));
    }

    /// <summary>
    /// Returns the work item ID text from a link tag value, or null when the value is neither an
    /// http(s) link nor an integer. A link must end in digits, which become the ID, and the full
    /// link replaces linkTemplate for the caller; a link combined with a configured template
    /// throws. Example: a value ending in '/edit/42' with no template returns '42'.
    /// </summary>
    public static string GetLinkIdValue(string tagName, string tagValue, ref string linkTemplate)
    {
        if (Regex.IsMatch(tagValue, @"^https?:\/\/"))
        {
            if (linkTemplate != null)
                throw new BelroDorException($"Unable to load link from tag '@{tagName}'. The tag contains HTTP link but the 'linkTemplate' setting for this link type has been specified. When the 'linkTemplate' is specified, you can only use numeric link target references.");

            var lastIdMatch = Regex.Match(tagValue, @"(?<id>\d+)$");
            if (!lastIdMatch.Success)
                throw new BelroDorException($"Unable to load link from tag '@{tagName}'. The tag contains HTTP link but the numeric ID cannot be detected. Specify 'linkTemplate' for the link type.");

            linkTemplate = tagValue;

            return lastIdMatch.Groups["id"].Value;
        }

        // Parses as an invariant-culture integer, so '42' and '-5' pass while '4.2' and 'abc' give
        // null; the original text is returned, not the parsed number.
        return int.TryParse(tagValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
            ? tagValue
            : (string)null;
    }

    private LinkData GetLinkDataFromTag(ILocalTestCaseTag tag, WorkItemLinkSpecification linkSpec)
    {
        var tagName = tag.Name;

        var linkTagPrefix = linkSpec.Prefix + ":";
        if (!tagName.StartsWith(linkTagPrefix))
            return null;

        var tagValue = tagName.Substring(linkTagPrefix.Length);

        // Cuts the value at the first colon that is not followed by '//', which drops a trailing
        // modifier but keeps a link's scheme colon: '123:extra' becomes '123'.
        var modifierMarkMatch = Regex.Match(tagValue, @":(?!\/\/)");
        if (modifierMarkMatch.Success)
            tagValue = tagValue.Substring(0, modifierMarkMatch.Index);

        if (string.IsNullOrWhiteSpace(tagValue))
            return null;

        // A local copy is passed by ref, so a link value replaces the template for this tag only
        // and the shared specification stays unchanged.
        var linkTemplate = linkSpec.LinkTemplate;
        var linkedWorkItemId = GetLinkIdValue(tagName, tagValue, ref linkTemplate);
        if (linkedWorkItemId == null)
            return null;

        return new LinkData(GenericWorkItemIdentifier.CreateExisting(linkedWorkItemId), linkSpec.Type, true)
        {
            LinkTemplate = linkTemplate,
            SourceTag = tag,
        };
    }
}
