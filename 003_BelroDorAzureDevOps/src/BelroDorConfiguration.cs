/*
 * Root of the settings tree that the JSON deserializer fills; every section object is created up
 * front, so a fresh instance already has all its containers. CheckConfiguration is the one entry
 * point for validation. It first replaces any section that has been set to null, then asks each
 * section to validate itself in a fixed order. The first rule that fails throws
 * BelroDorConfigurationException and stops the rest. Sections share no state, and each checks only
 * its own fields and children.
 */
using System.Collections.Generic;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps
{
    public class BelroDorConfiguration
    {
        public bool NullConfiguration { get; set; }
        public string BaseFolder { get; set; }
        public string ConfigurationBaseFolder { get; set; }
        public List<string> SourceFiles { get; set; } = new List<string>();
        public BelroDorConfigurationLoadingOptions LoadingOptions { get; set; }

        public ToolSettingsConfiguration ToolSettings { get; set; } = new ToolSettingsConfiguration();

        public LocalConfiguration Local { get; set; } = new LocalConfiguration();

        /// <summary>
        /// Only replaced when null; CheckConfiguration validates Remote but none of the entries in
        /// this list.
        /// </summary>
        public List<RemoteConfiguration> KnownRemotes { get; set; } = new List<RemoteConfiguration>();
        public RemoteConfiguration Remote { get; set; } = new RemoteConfiguration();

        public SynchronizationConfiguration Synchronization { get; set; } = new SynchronizationConfiguration();

        public PublishTestResultsConfiguration PublishTestResults { get; set; } = new PublishTestResultsConfiguration();

        public SpecFlowConfiguration SpecFlow { get; set; } = new SpecFlowConfiguration();

        public CustomizationsConfiguration Customizations { get; set; } = new CustomizationsConfiguration();

        /// <summary>
        /// Runs before any section check so that none of them is called on null; a section that is
        /// already present is kept as it is.
        /// </summary>
        private void FixEmptyContainers()
        {
            ToolSettings = ToolSettings ?? new ToolSettingsConfiguration();
            Local = Local ?? new LocalConfiguration();
            Remote = Remote ?? new RemoteConfiguration();
            KnownRemotes = KnownRemotes ?? new List<RemoteConfiguration>();
            Synchronization = Synchronization ?? new SynchronizationConfiguration();
            PublishTestResults = PublishTestResults ?? new PublishTestResultsConfiguration();
            SpecFlow = SpecFlow ?? new SpecFlowConfiguration();
            Customizations = Customizations ?? new CustomizationsConfiguration();
        }

        public void CheckConfiguration()
        {
            FixEmptyContainers();

            ToolSettings.CheckConfiguration();

            Local.CheckConfiguration();
            // Remote is always checked, so a default instance, whose Remote has no ProjectUrl,
            // fails validation here.
            Remote.CheckConfiguration();
            Synchronization.CheckConfiguration();
            PublishTestResults.CheckConfiguration();
            SpecFlow.CheckConfiguration();
            Customizations.CheckConfiguration();
        }
    }
}
