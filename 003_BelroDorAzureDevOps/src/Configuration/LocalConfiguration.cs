/*
 * Local-side settings whose only check is delegated to the feature file source, after a null
 * FeatureFileSource is replaced by a default one. Tags and DefaultFeatureLanguage are not
 * validated.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class LocalConfiguration
    {
        public string Tags { get; set; }
        public string DefaultFeatureLanguage { get; set; }

        public FeatureFileSourceConfiguration FeatureFileSource { get; set; } = new FeatureFileSourceConfiguration();

        private void FixEmptyContainers()
        {
            FeatureFileSource = FeatureFileSource ?? new FeatureFileSourceConfiguration();
        }

        public void CheckConfiguration()
        {
            FixEmptyContainers();

            FeatureFileSource.CheckConfiguration();
        }
    }
}
