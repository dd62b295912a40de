/*
 * Connection settings for the remote project; only ProjectUrl is required, and the optional
 * TestSuite is validated only when present.
 */
using System.Net;

namespace BelroDor.AzureDevOps.Configuration
{
    public class RemoteConfiguration
    {
        public string ProjectUrl { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Nullable, so leaving it out of the JSON stays distinct from every enum value.
        /// </summary>
        public SecurityProtocolType? SecurityProtocol { get; set; }

        public bool? UseLegacyPublishApi { get; set; }

        public TestSuiteConfiguration TestSuite { get; set; }

        public void CheckConfiguration()
        {
            if (string.IsNullOrWhiteSpace(ProjectUrl))
                throw new BelroDorConfigurationException("'projectUrl' must be specified for 'remote' configuration.");

            TestSuite?.CheckConfiguration();
        }
    }
}
