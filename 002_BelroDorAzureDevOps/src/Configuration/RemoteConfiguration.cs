/*
 * Holds connection settings for the remote project and checks that the project is located in
 * exactly one way: either a full ProjectUrl, or ServerUrl and Project together.
 */
using System.Net;

namespace BelroDor.AzureDevOps.Configuration
{
    public class RemoteConfiguration
    {
        public string ProjectUrl { get; set; }

        public string ServerUrl { get; set; }
        public string Project { get; set; }

        public string User { get; set; }
        public string Password { get; set; }
        public SecurityProtocolType? SecurityProtocol { get; set; }
        public string IgnoreCertificateErrorsForThumbprint { get; set; }
        public TestSuiteConfiguration TestSuite { get; set; }

        /// <summary>
        /// True when either value is non-null, even if it is an empty string.
        /// </summary>
        public bool AreCredentialsSpecified => User != null || Password != null;

        public void CheckConfiguration()
        {
            var projectUrlDefined = !string.IsNullOrWhiteSpace(ProjectUrl);
            var serverUrlDefined = !string.IsNullOrWhiteSpace(ServerUrl);
            var projectDefined = !string.IsNullOrWhiteSpace(Project);

            // ProjectUrl combined with either of the other two fails here, for example ProjectUrl
            // plus Project alone.
            if (projectUrlDefined && (serverUrlDefined || projectDefined))
            {
                throw new BelroDorConfigurationException("Either 'projectUrl' or 'serverUrl'+'project' has to be specified, but you cannot specify both.");
            }

            if (serverUrlDefined && !projectDefined)
            {
                throw new BelroDorConfigurationException("If 'serverUrl' is specified, you must specify 'project' as well.");
            }

            else if (!serverUrlDefined && projectDefined)
            {
                throw new BelroDorConfigurationException("If 'project' is specified, you must specify 'serverUrl' as well.");
            }

            // Reached only when ProjectUrl, ServerUrl and Project are all blank, since a lone
            // Project has already failed above.
            if (!projectUrlDefined && !serverUrlDefined)
            {
                throw new BelroDorConfigurationException("'projectUrl' must be specified for 'remote' configuration unless both 'serverUrl' and 'project' is specified.");
            }

            // TestSuite is optional and is validated only when present.
            TestSuite?.CheckConfiguration();
        }

        public string GetCombinedProjectUrl()
        {
            // ProjectUrl wins; otherwise trailing slashes are trimmed from ServerUrl, so 'srv/'
            // with Project 'P' gives 'srv/P'.
            return ProjectUrl ?? (ServerUrl == null ? null : $"{ServerUrl.TrimEnd('/')}/{Project ?? "<missing-project>"}");
        }
    }
}
