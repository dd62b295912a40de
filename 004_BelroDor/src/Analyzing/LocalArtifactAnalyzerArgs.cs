/*
 * Carries what an analyzer needs for one local artifact: the artifact itself and its sync context,
 * whose command context is handed to the base arguments.
 */
using BelroDor.Parsing;
using BelroDor.Plugins;
using BelroDor.Synchronization;

namespace BelroDor.Analyzing
{
    public class LocalArtifactAnalyzerArgs : ServiceArgs
    {
        public ILocalArtifact LocalArtifact { get; }
        public IArtifactSyncContext ArtifactSyncContext { get; }
        /// <summary>
        /// Read through the sync context on each access rather than stored.
        /// </summary>
        public ISourceDocument SourceDocument => ArtifactSyncContext.SourceDocument;

        public LocalArtifactAnalyzerArgs(ILocalArtifact localArtifact, IArtifactSyncContext artifactSyncContext) : base(artifactSyncContext.CommandContext)
        {
            LocalArtifact = localArtifact;
            ArtifactSyncContext = artifactSyncContext;
        }

        public override string GetDescription()
        {
            return "local artifact '" + LocalArtifact.Name + "'";
        }
    }
}
