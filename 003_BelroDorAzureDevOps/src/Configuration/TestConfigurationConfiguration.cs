/*
 * Identifies a test configuration by name or by id; its check demands exactly one of the two.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration
{
    public class TestConfigurationConfiguration
    {
        public string? Name { get; set; }
        public int? Id { get; set; }

        public void CheckConfiguration()
        {
            // Both set, such as name "x" with id 5, or neither set throws; a whitespace name
            // counts as unset.
            if (!String.IsNullOrWhiteSpace(this.Name) && this.Id != null ||
                String.IsNullOrWhiteSpace(this.Name) && this.Id == null)
                throw new BelroDorConfigurationException($"Either 'name' or 'id' must be specified for 'testConfiguration' configuration.");
        }
    }
}
