/*
 * Base updater in which each link and artifact update throws NotSupportedException unless a
 * subclass overrides it. Dirty state, Flush and adding an ID link are left abstract.
 */
using System;
using BelroDor.Synchronization;
using BelroDor.Analyzing;

namespace BelroDor.Parsing
{
    public abstract class SourceDocumentUpdaterBase : ISourceDocumentUpdater
    {
        public abstract bool IsDirty { get; }

        public abstract bool Flush();

        public abstract void SetArtifactLink(ILocalArtifact localArtifact, IdLink idLink);

        /// <summary>
        /// A subclass that can edit tags in place overrides this method; otherwise callers get
        /// NotSupportedException.
        /// </summary>
        public virtual void UpdateArtifactLink(ILocalArtifact localArtifact, IdLink oldIdLink, IdLink newIdLink)
        {
            throw new NotSupportedException("Changing local artifact ID link tag in source document is not supported.");
        }

        public virtual void UpdateResourceLink(ILocalArtifact localArtifact, ResourceLink oldResourceLink, ResourceLink newResourceLink)
        {
            throw new NotSupportedException("Changing artifact resource link tag in source document is not supported.");
        }

        /// <summary>
        /// Applies synchronized data back to a local artifact; unless overridden, it only throws.
        /// </summary>
        public virtual void UpdateLocalArtifact(ILocalArtifact localArtifact, ArtifactSyncData localArtifactSyncData, ArtifactSyncData transformedRemoteTestCase, IdLink idLink, ResourceLink[] resourceLinks)
        {
            throw new NotSupportedException("Updating source document is not supported.");
        }
    }
}
