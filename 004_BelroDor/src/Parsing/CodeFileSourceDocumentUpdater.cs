/*
 * Base for updaters that rewrite link tags inside an editable code file. Tag names are built from
 * ID or resource links and configured separators. Subclasses render the names into tag text.
 * Replacements and removals go through CodeFile.Updater and mark the updater dirty. Nothing
 * reaches disk until Flush saves the file and clears the flag, so callers must call Flush after
 * their edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Projects;
using BelroDor.Tracing;
using BelroDor.Utils.Code;

namespace BelroDor.Parsing
{
    public abstract class CodeFileSourceDocumentUpdater : SourceDocumentUpdaterBase
    {
        /// <summary>
        /// Set by every replace or remove; cleared only after a Flush that saved.
        /// </summary>
        private bool _isDirty;
        protected readonly EditableCodeFile CodeFile;
        protected readonly BelroDorConfiguration Configuration;
        protected readonly IBelroDorTracer Tracer;
        
        protected CodeFileSourceDocumentUpdater(EditableCodeFile codeFile, BelroDorConfiguration configuration, IBelroDorTracer tracer)
        {
            CodeFile = codeFile;
            Configuration = configuration;
            Tracer = tracer;
        }

        public override bool IsDirty
        {
            get { return _isDirty; }
        }

        /// <summary>
        /// Attached to traced warnings only; the edits do not read it.
        /// </summary>
        internal ISourceReference SourceReference { get; set; }

        protected void SetDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Returns false and skips saving when nothing changed. Otherwise it saves, then clears the
        /// flag, so a Save that throws leaves the updater dirty.
        /// </summary>
        public override bool Flush()
        {
            if (!IsDirty)
            {
                return false;
            }

            CodeFile.Save();
            _isDirty = false;
            return true;
        }

        protected string GetTagText(ILocalArtifact localArtifact, IdLink idLink)
        {
            return GetTagText(localArtifact, GetTagName(idLink));
        }

        protected string GetTagText(ILocalArtifact localArtifact, ResourceLink resourceLink, ILocalArtifactTag sourceTag = null)
        {
            return GetTagText(localArtifact, GetTagName(resourceLink, sourceTag));
        }

        /// <summary>
        /// Subclasses turn a finished tag name into the literal text written into the file.
        /// </summary>
        protected abstract string GetTagText(ILocalArtifact localArtifact, string tagName);

        /// <summary>
        /// A null newIdLink removes the old tag; otherwise the old tag is replaced in place.
        /// </summary>
        public override void UpdateArtifactLink(ILocalArtifact localArtifact, IdLink oldIdLink, IdLink newIdLink)
        {
            if (localArtifact == null)
            {
                throw new ArgumentNullException("localArtifact");
            }

            if (oldIdLink == null)
            {
                throw new ArgumentNullException("oldIdLink");
            }

            var oldTagName = GetTagName(oldIdLink);
            // Only code-file tags with an exactly equal name count, and with duplicates the first
            // wins.
            var oldTag = localArtifact.Tags.OfType<CodeFileLocalArtifactTag>().FirstOrDefault(t => t.Name == oldTagName);
            if (newIdLink != null)
            {
                ReplaceTag(localArtifact, oldTag, oldTagName, newIdLink);
            }
            else
            {
                RemoveTag(localArtifact, oldTag, oldTagName);
            }
        }

        /// <summary>
        /// Unlike ID links, the tag to change is the link's own SourceTag rather than one found by
        /// name. A link without a code-file source tag is logged and left unchanged.
        /// </summary>
        public override void UpdateResourceLink(ILocalArtifact localArtifact, ResourceLink oldResourceLink, ResourceLink newResourceLink)
        {
            if (localArtifact == null)
            {
                throw new ArgumentNullException("localArtifact");
            }

            if (oldResourceLink == null)
            {
                throw new ArgumentNullException("oldResourceLink");
            }

            var oldTag = oldResourceLink.SourceTag as CodeFileLocalArtifactTag;
            if (oldTag == null)
            {
                Tracer.LogVerbose("Ignoring artifact resource link change (" + oldResourceLink.ResourceId + " -> " + (newResourceLink?.ResourceId) + "), because no source tag was provided.");
                return;
            }

            if (newResourceLink != null)
            {
                // Passing the old tag lets the new name keep the old tag's prefix when the new
                // link carries none.
                var newTagName = GetTagName(newResourceLink, oldTag);
                ReplaceTag(localArtifact, oldTag, newTagName);
            }
            else
            {
                RemoveTag(localArtifact, oldTag);
            }
        }

        /// <summary>
        /// When no old tag with a span is found, the new link is added through SetArtifactLink with
        /// a warning. This means an update still produces a tag.
        /// </summary>
        protected virtual void ReplaceTag(ILocalArtifact localArtifact, CodeFileLocalArtifactTag oldTag, string oldTagName, IdLink newIdLink)
        {
            var newTagName = GetTagName(newIdLink);
            if (oldTag?.SourceSpan == null)
            {
                Tracer.TraceWarning(WarningCode.UpdaterUnableToFindExistingTag, "Unable to find existing local artifact tag '" + oldTagName + "'. Adding the new tag '" + newTagName + "' instead of replacing the old one.",
                                    localArtifact: localArtifact, sourceReference: SourceReference);
                SetArtifactLink(localArtifact, newIdLink);
            }
            else
            {
                ReplaceTag(localArtifact, oldTag, newTagName);
            }
        }

        protected virtual void ReplaceTag(ILocalArtifact localArtifact, CodeFileLocalArtifactTag oldTag, string newTagName)
        {
            // Marked dirty before the edit, so Flush saves it.
            SetDirty();

            var newTagText = GetTagText(localArtifact, newTagName);
            CodeFile.Updater.Replace(oldTag.SourceSpan, newTagText);
        }

        private void RemoveTag(ILocalArtifact localArtifact, CodeFileLocalArtifactTag oldTag, string oldTagName = null)
        {
            if (oldTagName == null)
            {
                oldTagName = oldTag?.Name;
            }
            
            if (oldTag?.SourceSpan == null)
            {
                Tracer.TraceWarning(WarningCode.UpdaterUnableToFindExistingTagForRemove, "Unable to find existing local artifact tag '" + oldTagName + "'.", 
                                    localArtifact: localArtifact, sourceReference: SourceReference);
            }
            else
            {
                _isDirty = true;

                // Hook for subclasses to widen the removed range; the base version removes exactly
                // the tag span.
                var extendedTagSourceSpan = ExtendTagSpanToDelete(oldTag.SourceSpan);
                CodeFile.Updater.Remove(extendedTagSourceSpan);
            }
        }

        protected virtual CodeSpan ExtendTagSpanToDelete(CodeSpan tagSourceSpan)
        {
            return tagSourceSpan;
        }

        protected string GetTagName(IdLink idLink)
        {
            return GetTagName(idLink.LinkPrefix, idLink.Id.ToString());
        }

        /// <summary>
        /// Concatenates prefix, configured separator and identifier. With separator ':', prefix
        /// "US" and id "12" give "US:12".
        /// </summary>
        protected virtual string GetTagName(string linkPrefix, string identifier)
        {
            var separator = GetDefaultTagPrefixSeparator();
            return linkPrefix + separator + identifier;
        }

        protected string GetTagName(ResourceLink resourceLink, ILocalArtifactTag sourceTag = null)
        {
            if (sourceTag == null)
            {
                sourceTag = resourceLink.SourceTag;
            }

            // Prefix comes from the link first, then from a structured source tag. With neither,
            // the name is the bare resource ID.
            var linkPrefix = resourceLink.LinkPrefix
                             ?? (sourceTag as ILocalArtifactStructuredTag)?.Prefix;

            var tagName = linkPrefix == null ? resourceLink.ResourceId : GetTagName(linkPrefix, resourceLink.ResourceId);
            
            if (resourceLink.Label != null)
            {
                // Spaces in the label become underscores, so "Login page" is written as
                // "Login_page".
                tagName += GetLinkLabelSeparator() + resourceLink.Label.Replace(' ', '_');
            }

            return tagName;
        }
        
        protected string GetLinkLabelSeparator()
        {
            return TagConfigurationServices.GetLinkLabelSeparator(Configuration);
        }
        
        protected string GetDefaultTagPrefixSeparator()
        {
            return TagConfigurationServices.GetDefaultTagPrefixSeparator(Configuration);
        }
    }
}
