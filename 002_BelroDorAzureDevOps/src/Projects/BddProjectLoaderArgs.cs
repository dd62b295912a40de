/*
 * Arguments handed to project loaders: the configured feature file source and the base folder,
 * plus the synchronization context passed on to ServiceArgs.
 */
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Projects
{
    public class BddProjectLoaderArgs : ServiceArgs
    {
        public FeatureFileSourceConfiguration FeatureFileSource { get; }
        public string BaseFolder { get; }

        public BddProjectLoaderArgs(ISynchronizationContext synchronizationContext, FeatureFileSourceConfiguration featureFileSource, string baseFolder)
            : base(synchronizationContext)
        {
            FeatureFileSource = featureFileSource;
            BaseFolder = baseFolder;
        }

        public override string GetDescription()
        {
            // The description names only the source type, not the base folder.
            return $"{FeatureFileSource.Type} file source";
        }
    }
}
