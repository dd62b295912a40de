/*
 * Identifies a test suite by name or id, optionally with a test plan id; its check demands exactly
 * one of name and id.
 */
using System;

namespace BelroDor.AzureDevOps.Configuration
{
    public class TestSuiteConfiguration
    {
        public string? Name { get; set; }
        public int? Id { get; set; }
        public int? TestPlanId { get; set; }

        public void CheckConfiguration()
        {
            if (!String.IsNullOrWhiteSpace(this.Name) && this.Id != null ||
                String.IsNullOrWhiteSpace(this.Name) && this.Id == null)
                throw new BelroDorConfigurationException($"Either 'name' or 'id' must be specified for 'testSuite' configuration.");
        }

        /// <summary>
        /// The id wins when set, e.g. id 12 gives "#12"; otherwise the name is returned, which a
        /// passed check guarantees is present.
        /// </summary>
        public override string ToString()
        {
            if (this.Id != null)
                return $"#{this.Id.Value}";
            return this.Name!;
        }
    }
}
