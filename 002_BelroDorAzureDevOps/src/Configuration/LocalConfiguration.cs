/*
 * Groups the local settings and validates the feature file source, first making sure that a source
 * object exists.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class LocalConfiguration
    {
        public string Tags { get; set; }
        public string[] SourceFiles { get; set; }
        public string DefaultFeatureLanguage { get; set; }

        public FeatureFileSourceConfiguration FeatureFileSource { get; set; } = new FeatureFileSourceConfiguration();

        /// <summary>
        /// A configuration that sets FeatureFileSource to null gets a fresh AutoDetect default
        /// here, so the nested check never runs on null.
        /// </summary>
        private void FixEmptyContainers()
        {
            if (FeatureFileSource == null)
            {
                FeatureFileSource = new FeatureFileSourceConfiguration();
            }
        }

        public void CheckConfiguration()
        {
            FixEmptyContainers();

            FeatureFileSource.CheckConfiguration();
        }
    }
}
