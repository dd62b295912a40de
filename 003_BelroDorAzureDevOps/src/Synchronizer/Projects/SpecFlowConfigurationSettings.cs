/*
 * Result of loading SpecFlow configuration: its source file and feature-file culture.
 */
using System.Globalization;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class SpecFlowConfigurationSettings
    {
        public string SourceConfigurationFile { get; set; }
        public CultureInfo DefaultFeatureLanguage { get; set; }
    }
}
