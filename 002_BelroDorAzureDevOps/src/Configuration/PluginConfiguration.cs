/*
 * Describes a plugin loaded from an assembly path with free-form named parameters. Checking
 * requires a non-blank path and replaces a null parameter dictionary with an empty one.
 */
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.Configuration
{
    public class PluginConfiguration
    {
        public string AssemblyPath { get; set; }

        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Guarantees Parameters is non-null once CheckConfiguration has run, so callers can read
        /// it without null tests.
        /// </summary>
        private void FixEmptyContainers()
        {
            if (Parameters == null)
                Parameters = new Dictionary<string, object>();
        }

        public void CheckConfiguration()
        {
            // Runs before the path check, so Parameters is repaired even when the check then
            // throws.
            FixEmptyContainers();
            if (string.IsNullOrWhiteSpace(AssemblyPath))
            {
                throw new BelroDorConfigurationException("'assemblyPath' must be specified for 'plugins' configuration.");
            }
        }
    }
}
