/*
 * Settings for links to work items; TagPrefix is the one required field, and an empty string fails
 * just as null does.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class LinkConfiguration
    {
        public string TargetWorkItemType { get; set; }

        public string TagPrefix { get; set; }

        public string Relationship { get; set; }

        public LinkConfigurationMode Mode { get; set; }

        public void CheckConfiguration()
        {
            if (string.IsNullOrEmpty(TagPrefix))
                throw new BelroDorConfigurationException("'tagPrefix' for links must be specified");
        }
    }
}
