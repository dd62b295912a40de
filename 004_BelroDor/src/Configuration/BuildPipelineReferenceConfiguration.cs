/*
 * Holds settings that point a run at a build pipeline (ID or number, platform, flavor, stage,
 * phase and job with their attempts) or at a release pipeline (release and environment URIs). Each
 * class reports itself enabled when one of its identifying values is set. The build
 * CheckConfiguration rejects a platform or flavor given without either identifier.
 */
using System.Diagnostics;

namespace BelroDor.Configuration
{
    public class BuildPipelineReferenceConfiguration
    {
        /// <summary>
        /// Hidden from the debugger's variable view so only the BuildId property shows, not both it
        /// and its backing field.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int? buildId = null;
        public int? BuildId
        {
            get
            {
                return buildId;
            }
            
            set
            {
                buildId = value;
            }
        }

        public string BuildPlatform { get; set; } = null;

        public string BuildFlavor { get; set; } = null;

        public string BuildNumber { get; set; } = null;

        public string StageName { get; set; }

        public int? StageAttempt { get; set; } = null;

        public string PhaseName { get; set; } = null;

        public int? PhaseAttempt { get; set; } = null;

        public string JobName { get; set; } = null;

        public int? JobAttempt { get; set; } = null;
        
        public string RequestedForId { get; set; }

        public bool IsEnabled()
        {
            // Only null is tested, so an empty BuildNumber string still enables the build
            // reference.
            return BuildId.HasValue || BuildNumber != null;
        }

        public void CheckConfiguration()
        {
            // A platform that is empty or whitespace is ignored here, so only a real value without
            // an ID or number throws.
            if (BuildId == null && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildPlatform))
                throw new BelroDorConfigurationException(ConfigErrorCode.BuildPlatformWithoutBuildId, "The setting 'buildPlatform' can only be specified if a build number or ID is specified.");
            
            if (BuildId == null && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildFlavor))
                throw new BelroDorConfigurationException(ConfigErrorCode.BuildFlavorWithoutBuildId, "The setting 'buildFlavor' can only be specified if a build number or ID is specified.");
        }
    }
    
    public class ReleasePipelineReferenceConfiguration
    {
        public string ReleaseUri { get; set; } = null;

        public string ReleaseEnvironmentUri { get; set; } = null;
        
        public string RequestedForId { get; set; }

        public bool IsEnabled()
        {
            // Either URI alone is enough; as with builds, an empty string counts as set.
            return ReleaseUri != null || ReleaseEnvironmentUri != null;
        }

        public void CheckConfiguration()
        {
            // nothing to check yet
        }
    }
}
