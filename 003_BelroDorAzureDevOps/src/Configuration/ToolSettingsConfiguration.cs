/*
 * Holds general tool options with defaults such as Normal output and update level 2, and validates
 * them. The check rejects the deprecated legacy-generator flag and the combination of both
 * parent-config options, and requires license and parent files to exist when set.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class ToolSettingsConfiguration
    {
        public string? LicensePath { get; set; }

        public bool DisableStats { get; set; }

        /// <summary>
        /// The loader reads these after each file: ignoreParentConfig drops earlier layers, and
        /// parentConfig pulls in another file beneath this one.
        /// </summary>
        public bool IgnoreParentConfig { get; set; }
        public string? ParentConfig { get; set; }
        public string? LogFile { get; set; }
        public OutputLevel OutputLevel { get; set; } = OutputLevel.Normal;
        public string? TagFilter { get; set; }
        public bool ForceUpdate { get; set; }

        public int ForceUpdateLevel { get; set; } = 2;
        
        public bool UseLegacyFeatureFileGenerator { get; set; }
        public bool ForceFeatureFileGeneration { get; set; }

        public bool UseV2Hash { get; set; } = false;

        public void CheckConfiguration()
        {
            if (this.UseLegacyFeatureFileGenerator)
                throw new BelroDorConfigurationException("Setting 'useLegacyFeatureFileGenerator' has been deprecated.");

            // The two exclude each other because the loader handles only one per file, testing
            // ignoreParentConfig first.
            if (this.ParentConfig != null && this.IgnoreParentConfig)
                throw new BelroDorConfigurationException("Setting 'ignoreParentConfig' cannot be used together with 'parentConfig'.");

            BelroDorConfigurationLoader.CheckPathExists(this.LicensePath, "toolSettings/licensePath", false);
            BelroDorConfigurationLoader.CheckPathExists(this.ParentConfig, "toolSettings/parentConfig", false);
        }
    }
}
