/*
 * Holds the optional build pipeline settings that tie published test results to an Azure DevOps
 * build. It decides from them whether the reference is in use, rejects inconsistent combinations
 * and renders the set values as a one-line summary.
 */
using System.Text;
using BelroDor.Configuration;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    public class BuildPipelineReferenceConfiguration
    {
        public int? BuildId { get; set; }
        public string? BuildNumber { get; set; }
        public string? BuildPlatform { get; set; }
        public string? BuildFlavor { get; set; }
        public string? StageName { get; set; }
        public int? StageAttempt { get; set; }
        public string? PhaseName { get; set; }
        public int? PhaseAttempt { get; set; }
        public string? JobName { get; set; }
        public int? JobAttempt { get; set; }
        public string? RequestedForId { get; set; }

        /// <summary>
        /// Only BuildId or BuildNumber turns the reference on, so stage, job, platform or flavor
        /// values alone leave it disabled.
        /// </summary>
        public bool IsEnabled() => BuildId != null ||
                                   BuildNumber != null;

        public void CheckConfiguration()
        {
            // A null, empty or whitespace platform passes. BuildPlatform "x64" with neither ID nor
            // number throws BuildPlatformWithoutBuildId, and because this check runs before the
            // flavor check, that error wins when both are set.
            if (BuildId == null && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildPlatform))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.BuildPlatformWithoutBuildId, "The setting 'buildPlatform' can only be specified if a build number or ID is specified.");
            }

            if (BuildId == null && BuildNumber == null && !string.IsNullOrWhiteSpace(BuildFlavor))
            {
                throw new BelroDorConfigurationException(ConfigErrorCode.BuildFlavorWithoutBuildId, "The setting 'buildFlavor' can only be specified if a build number or ID is specified.");
            }
        }

        public override string ToString()
        {
            if (!IsEnabled()) return "N/A";

            var sb = new StringBuilder();

            if (BuildId != null) sb.Append($"Build ID: {BuildId}, ");
            if (BuildNumber != null) sb.Append($"Build Number: {BuildNumber}, ");
            if (BuildFlavor != null) sb.Append($"Build Flavor: {BuildFlavor}, ");
            if (BuildPlatform != null) sb.Append($"Build Platform: {BuildPlatform}, ");
            if (StageName != null) sb.Append($"Stage Name: {StageName}, ");
            if (StageAttempt != null) sb.Append($"Stage Attempt: {StageAttempt}, ");
            if (PhaseName != null) sb.Append($"Phase Name: {PhaseName}, ");
            if (PhaseAttempt != null) sb.Append($"Phase Attempt: {PhaseAttempt}, ");
            if (JobName != null) sb.Append($"Job Name: {JobName}, ");
            if (JobAttempt != null) sb.Append($"Job Attempt: {JobAttempt}, ");

            // Each part ends in ", ", and trimming removes the last separator, so BuildId 12 with
            // JobName "Run" gives "Build ID: 12, Job Name: Run". Any trailing spaces or commas
            // inside the last value are cut as well.
            return sb.ToString().TrimEnd(' ', ',');
        }
    }
}
