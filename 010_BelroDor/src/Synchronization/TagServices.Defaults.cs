using System.Collections.Generic;
using BelroDor.Analyzing;
using Path = BelroDor.IO.Path;

namespace BelroDor.Synchronization
{
    public partial class TagServices
    {
        /// <summary>
        /// The links of the tags that the link prefixes of the settings (synchronization/links)
        /// specify.
        /// </summary>
        public LinkData[] GetLinkData(IArtifactSyncContext artifactSyncContext)
        {
            return GetLinkData(artifactSyncContext, _settings.ResourceLinkSpecifications);
        }

        /// <summary>
        /// The folder of the artifact's source document; null when the artifact has none.
        /// </summary>
        private static string? GetSourceFileFolderForAttachments(LocalArtifactAnalyzerArgs args)
        {
            var sourceDocument = args.ArtifactSyncContext?.SourceDocument;
            if (sourceDocument?.Project == null || sourceDocument.SourceReference == null)
                return null;
            return Path.GetDirectoryName(sourceDocument.Project.GetFullPath(sourceDocument.SourceReference));
        }
    }
}
