/*
 * Holds optional references to a build or release pipeline run. Each reference counts as enabled
 * once its identifying values are set, and only the build reference has rules to check.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class BuildPipelineReferenceConfiguration
    {
        public string BuildPlatform { get; set; }
        public string BuildFlavor { get; set; }
        public string BuildNumber { get; set; }
        public int? BuildId { get; set; }
        public string StageName { get; set; }
        public int? StageAttempt { get; set; }
        public string PhaseName { get; set; }
        public int? PhaseAttempt { get; set; }
        public string JobName { get; set; }
        public int? JobAttempt { get; set; }
        public string RequestedForId { get; set; }

        /// <summary>
        /// A non-null BuildNumber enables the reference even when it is empty.
        /// </summary>
        public bool IsEnabled()
        {
            return BuildId != null || BuildNumber != null;
        }

        public void CheckConfiguration()
        {
            // For example, with BuildId and BuildNumber both null and BuildPlatform 'x64', this
            // throws; with BuildId 42 the same platform is accepted.
            if (BuildId == null && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildPlatform))
            {
                throw new BelroDorConfigurationException("The setting 'buildPlatform' can only be specified if a build number or ID is specified.");
            }

            if (BuildId == null && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildFlavor))
            {
                throw new BelroDorConfigurationException("The setting 'buildFlavor' can only be specified if a build number or ID is specified.");
            }
        }
    }

    public class ReleasePipelineReferenceConfiguration
    {
        public string ReleaseUri { get; set; }
        public string ReleaseEnvironmentUri { get; set; }
        public string RequestedForId { get; set; }

        /// <summary>
        /// Either URI being non-null enables it; the release reference has no rules to check.
        /// </summary>
        public bool IsEnabled()
        {
            return ReleaseUri != null || ReleaseEnvironmentUri != null;
        }

        public void CheckConfiguration()
        {
        }
    }
}
