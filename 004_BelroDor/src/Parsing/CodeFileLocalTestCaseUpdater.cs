/*
 * Edits tag text in a code file kept in memory and writes the file back only when something
 * changed. Test case link and artifact link changes first resolve the old tag, then build the new
 * tag name from a prefix, a configured separator, an identifier and an optional label. They then
 * replace or remove the tag's source span through the code file's updater and set the dirty flag,
 * and Flush saves once and clears it. Subclasses supply the written tag format, adding new links
 * and, if needed, a wider span for removed tags.
 */
using System;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils.Code;

#nullable enable

namespace BelroDor.Parsing
{
    /// <summary>
    /// Base class for local test case updaters that update the source file. Provides shared implementation for all implementations that need to write code files like Gherkin feature files.
    /// </summary>
    public abstract class CodeFileLocalTestCaseUpdater : LocalTestCaseContainerUpdaterBase
    {
        /// <summary>
        /// Set by every replace or remove, and cleared only after Save returns in Flush.
        /// </summary>
        private bool _isDirty;

        protected readonly EditableCodeFile _codeFile;
        protected readonly BelroDorConfiguration _configuration;
        protected readonly IBelroDorTracer _tracer;

        public override bool IsDirty => _isDirty;

        protected CodeFileLocalTestCaseUpdater(EditableCodeFile codeFile, BelroDorConfiguration configuration, IBelroDorTracer tracer)
        {
            _codeFile = codeFile;
            _configuration = configuration;
            _tracer = tracer;
        }

        protected void SetDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Returns false without touching the file when nothing changed, so calling it again after
        /// a save does no I/O. If Save throws, the flag stays set and the same edits can be flushed
        /// again.
        /// </summary>
        public override bool Flush()
        {
            if (!IsDirty)
                return false;

            _codeFile.Save();

            _isDirty = false;
            return true;
        }

        /// <summary>
        /// The subclass decides how a bare tag name is written as text in the file; the overloads
        /// below only build the name.
        /// </summary>
        protected abstract string GetTagText(ILocalTestCase localTestCase, string tagName);

        protected string GetTagText(ILocalTestCase localTestCase, TestCaseLink testCaseLink)
        {
            return GetTagText(localTestCase, GetTagName(testCaseLink));
        }
        protected string GetTagText(ILocalTestCase localTestCase, ArtifactLink artifactLink, ILocalTestCaseTag? sourceTag = null)
        {
            return GetTagText(localTestCase, GetTagName(artifactLink, sourceTag));
        }

        public override void UpdateTestCaseLink(ILocalTestCase localTestCase, TestCaseLink oldTestCaseLink, TestCaseLink? newTestCaseLink)
        {
            if(localTestCase == null)
                throw new ArgumentNullException(nameof(localTestCase));
            if (oldTestCaseLink is null)
                throw new ArgumentNullException(nameof(oldTestCaseLink));

            // The old tag is found by rebuilding its name from the old link and matching it by
            // name, so oldTag is null when no tag matches or Tags is null. A null tag with a new
            // link is handled by adding the link. A null tag without a new link only logs a
            // warning.
            var oldTagName = GetTagName(oldTestCaseLink);
            var oldTag = localTestCase.Tags?.OfType<CodeFileLocalTestCaseTag>().FirstOrDefault(t => t.Name == oldTagName);

            if (newTestCaseLink != null)
                ReplaceTestCaseTag(localTestCase, oldTag!, oldTagName, newTestCaseLink);
            else
                RemoveTag(oldTag!, oldTagName);
        }

        public override void UpdateArtifactLink(ILocalTestCase localTestCase, ArtifactLink oldArtifactLink, ArtifactLink? newArtifactLink)
        {
            if (localTestCase is null)
                throw new ArgumentNullException(nameof(localTestCase));
            if (oldArtifactLink is null)
                throw new ArgumentNullException(nameof(oldArtifactLink));

            // Artifact links can be edited only through the tag they were read from, because only
            // that tag carries a source span; other links are skipped with a verbose log.
            if (oldArtifactLink.SourceTag is not CodeFileLocalTestCaseTag sourceTag)
            {
                _tracer.LogVerbose($"Ignoring artifact link change ({oldArtifactLink.ArtifactId} -> {newArtifactLink?.ArtifactId}), because no source tag was provided.");
                return;
            }

            if (newArtifactLink != null)
            {
                // The source tag is passed along so its prefix is kept when the new link has no
                // prefix of its own.
                var newTagName = GetTagName(newArtifactLink, sourceTag);
                ReplaceTag(localTestCase, sourceTag, newTagName);
            }
            else
                RemoveTag(sourceTag);
        }

        protected virtual void ReplaceTestCaseTag(ILocalTestCase localTestCase, CodeFileLocalTestCaseTag oldTag, string oldTagName, TestCaseLink newTestCaseLink)
        {
            var newTagName = GetTagName(newTestCaseLink);

            // A tag that was not found, or has no span, cannot be replaced in place, so the new
            // link is added with SetTestCaseLink and any old text stays untouched.
            if (oldTag?.SourceSpan == null)
            {
                _tracer.TraceWarning(WarningCode.UpdaterUnableToFindExistingTag, $"Unable to find existing local test case tag '{oldTagName}'. Adding the new tag '{newTagName}' instead of replacing the old one.");
                SetTestCaseLink(localTestCase, newTestCaseLink);
                return;
            }

            ReplaceTag(localTestCase, oldTag, newTagName);
        }

        protected virtual void ReplaceTag(ILocalTestCase localTestCase, CodeFileLocalTestCaseTag oldTag, string newTagName)
        {
            SetDirty();
            // The whole old span is replaced, so the text must be the complete tag.
            var newTagText = GetTagText(localTestCase, newTagName);
            _codeFile.Updater.Replace(oldTag.SourceSpan!, newTagText);
        }

        private void RemoveTag(CodeFileLocalTestCaseTag oldTag, string? oldTagName = null)
        {
            // Falls back to the tag's own name, which is used only in the warning text.
            oldTagName ??= oldTag.Name;

            if (oldTag?.SourceSpan == null)
            {
                _tracer.TraceWarning(WarningCode.UpdaterUnableToFindExistingTagForRemove, $"Unable to find existing local test case tag '{oldTagName}'.");
                return;
            }

            _isDirty = true;

            // The base removes exactly the tag span; subclasses may widen it, for example to take
            // adjoining whitespace with the tag.
            var span = ExtendTagSpanToDelete(oldTag.SourceSpan);

            _codeFile.Updater.Remove(span);
        }

        protected virtual CodeSpan ExtendTagSpanToDelete(CodeSpan tagSourceSpan)
        {
            return tagSourceSpan;
        }

        protected string GetTagName(TestCaseLink testCaseLink)
        {
            return GetTagName(testCaseLink.LinkPrefix, testCaseLink.TestCaseId?.ToString());
        }

        /// <summary>
        /// With separator ":", prefix "tc" and identifier "12", the result is "tc:12". A null
        /// prefix or identifier leaves its part empty, but the separator is always written.
        /// </summary>
        protected virtual string GetTagName(string? linkPrefix, string? identifier)
        {
            return $"{linkPrefix}{GetDefaultTagPrefixSeparator()}{identifier}";
        }

        protected string GetTagName(ArtifactLink artifactLink, ILocalTestCaseTag? sourceTag = null)
        {
            sourceTag ??= artifactLink.SourceTag;
            // The link's own prefix takes precedence, then the prefix of a structured source tag.
            // With neither, the name is the bare artifact ID and no separator is added.
            string? prefix = artifactLink.LinkPrefix ?? (sourceTag as ILocalTestCaseStructuredTag)?.Prefix;

            var tagName = prefix != null ? GetTagName(prefix, artifactLink.ArtifactId) : artifactLink.ArtifactId;

            // Spaces become underscores so the label stays one token. For example, ID "42", no
            // prefix and label "Login page" give "42", the label separator, then "Login_page".
            if (artifactLink.Label != null)
                tagName += GetLinkLabelSeparator() + artifactLink.Label.Replace(' ', '_');

            return tagName;
        }

        protected string GetLinkLabelSeparator()
        {
            // Both separators are read from the configuration via TagConfigurationServices rather
            // than fixed here.
            return TagConfigurationServices.GetLinkLabelSeparator(_configuration);
        }

        protected string GetDefaultTagPrefixSeparator()
        {
            return TagConfigurationServices.GetDefaultTagPrefixSeparator(_configuration);
        }
    }
}
