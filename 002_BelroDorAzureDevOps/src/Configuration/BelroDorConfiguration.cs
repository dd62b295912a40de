/*
 * Holds configuration sections that are filled from JSON and then validated by their
 * CheckConfiguration methods, which throw BelroDorConfigurationException on invalid settings. The
 * test configuration and test suite sections accept exactly one of a name or an id. Tool settings
 * replace null lists with empty ones, reject deprecated or conflicting flags, check two paths, and
 * then check each plugin.
 */
using System;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Configuration 
{
    public class StateConfiguration
    {
        public string SetValueOnChangeTo { get; set; }
        public string Condition { get; set; }

        /// <summary>
        /// Has no rules to check, so any pair of values passes.
        /// </summary>
        public void CheckConfiguration() { }
    }

    public class TestConfigurationConfiguration
    {
        public string Name { get; set; }
        public int? Id { get; set; }

        public void CheckConfiguration() 
        {
            // Because && binds before ||, this throws when both values are missing or both are
            // given. For example, Name "Smoke" with a null Id passes, but Name "Smoke" with Id 5
            // throws.
            if (string.IsNullOrWhiteSpace(this.Name) && this.Id == null || !string.IsNullOrWhiteSpace(this.Name) && this.Id != null)
                throw new BelroDorConfigurationException("Either 'name' or 'id' must be specified for 'testConfiguration' configuration.");
        }
    }

    public class TestSuiteConfiguration 
    {
        /// <summary>
        /// name
        /// </summary>
        public string Name { get; set; }
        public int? Id { get; set; }
        public int? TestPlanId { get; set; }

        public void CheckConfiguration()
        {
            // Applies the same exactly-one rule. TestPlanId is not part of the check.
            if (string.IsNullOrWhiteSpace(this.Name) && this.Id == null || !string.IsNullOrWhiteSpace(this.Name) && this.Id != null)
                throw new BelroDorConfigurationException("Either 'name' or 'id' must be specified for 'testSuite' configuration.");
        }

        public override string ToString()
        {
            // The id wins when it is set, so Id 12 gives "#12" even if a name exists. Otherwise
            // the name is returned, and it may be null.
            return Id == null ? Name : $"#{Id.Value}";
        }
    }

    public class ToolSettingsConfiguration
    {
        public string LicensePath { get; set; }
        public OutputLevel OutputLevel { get; set; } = OutputLevel.Normal;
        public bool DisableStats { get; set; }

        public bool IgnoreParentConfig { get; set; }
        public string ParentConfig { get; set; }
        public string LogFile { get; set; }
        public string TagFilter { get; set; }
        public string SourceFileFilter { get; set; }

        public bool ForceUpdate { get; set; }
        public int ForceUpdateLevel { get; set; } = 2;
        public bool DryRun { get; set; }
        public bool UseLegacyFeatureFileGenerator { get; set; }
        public bool ForceFeatureFileGeneration { get; set; }
        public bool UseV1HashAlgorithm { get; set; }
        public bool SkipVerifyingUpdatedSourceFiles { get; set; }
        public List<string> DiagCategories { get; set; } = new List<string>();
        public List<PluginConfiguration> Plugins { get; set; } = new List<PluginConfiguration>();

        public string TestCaseWorkItemName { get; set; }
        public string TestSuiteWorkItemName { get; set; }
        public string TestsRelationName { get; set; }

        public DateTime? ReleaseDate { get; set; }

        /// <summary>
        /// True when any of the three names is non-null, and an empty string still counts.
        /// </summary>
        public bool IsAdoCustomized => this.TestCaseWorkItemName != null || this.TestSuiteWorkItemName != null || this.TestsRelationName != null;

        /// <summary>
        /// Deserialization applies JSON nulls, so an entry such as "plugins": null can leave these
        /// lists null. Without this step, the ForEach in CheckConfiguration would throw.
        /// </summary>
        private void FixEmptyContainers()
        {
            if (this.Plugins == null)
                this.Plugins = new List<PluginConfiguration>();

            if (this.DiagCategories == null)
                this.DiagCategories = new List<string>();
        }
        
        public void CheckConfiguration()
        {
            FixEmptyContainers();

            if(this.UseLegacyFeatureFileGenerator)
                throw new BelroDorConfigurationException("Setting 'useLegacyFeatureFileGenerator' has been deprecated.");
            // Only a non-null ParentConfig conflicts here, so an empty string combined with
            // IgnoreParentConfig still throws.
            if (this.ParentConfig != null && this.IgnoreParentConfig)
                throw new BelroDorConfigurationException("Setting 'ignoreParentConfig' cannot be used together with 'parentConfig'.");

            BelroDorConfigurationLoader.CheckPathExists(LicensePath, "toolSettings/licensePath", false);
            BelroDorConfigurationLoader.CheckPathExists(ParentConfig, "toolSettings/parentConfig", false);

            // Plugins are checked in list order, and the first exception stops the rest.
            Plugins.ForEach(pc => pc.CheckConfiguration());
        }
    }
}
