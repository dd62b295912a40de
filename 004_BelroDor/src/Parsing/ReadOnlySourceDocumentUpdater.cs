/*
 * An updater for documents that cannot be edited. It is never dirty, Flush saves nothing, and
 * adding an ID link throws NotSupportedException.
 */
using System;

namespace BelroDor.Parsing
{
    public class ReadOnlySourceDocumentUpdater : SourceDocumentUpdaterBase, IReadOnlySourceDocumentUpdater
    {
        public ReadOnlySourceDocumentUpdater(string customSkipMessage = null)
        {
            CustomSkipMessage = customSkipMessage;
        }

        /// <summary>
        /// An optional message given when the document is skipped; it may be null.
        /// </summary>
        public string CustomSkipMessage { get; }

        public override bool IsDirty
        {
            get { return false; }
        }

        public override bool Flush()
        {
            return false;
        }

        public override void SetArtifactLink(ILocalArtifact localArtifact, IdLink idLink)
        {
            throw new NotSupportedException("Adding ID link tag to this source document is not supported.");
        }
    }
}
