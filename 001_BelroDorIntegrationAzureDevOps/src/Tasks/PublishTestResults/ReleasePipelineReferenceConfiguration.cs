/*
 * Holds the optional release pipeline settings for published test results, with an enable check
 * and summary in the same shape as the build reference.
 */
using System.Text;

namespace BelroDor.Integration.AzureDevOps.Tasks.PublishTestResults
{
    public class ReleasePipelineReferenceConfiguration
    {
        public string? ReleaseUri { get; set; }
        public string? ReleaseEnvironmentUri { get; set; }
        public string? RequestedForId { get; set; }

        /// <summary>
        /// RequestedForId alone does not turn the reference on.
        /// </summary>
        public bool IsEnabled() => ReleaseUri != null ||
                                   ReleaseEnvironmentUri != null;

        /// <summary>
        /// Has no checks, so every combination of values is accepted.
        /// </summary>
        public void CheckConfiguration()
        {
        }

        public override string ToString()
        {
            if (!IsEnabled()) return "N/A";

            var sb = new StringBuilder();

            if (ReleaseUri != null) sb.Append($"Release URI: {ReleaseUri}, ");
            if (ReleaseEnvironmentUri != null) sb.Append($"Release Environment URI: {ReleaseEnvironmentUri}, ");
            if (RequestedForId != null) sb.Append($"Requested for Id: {RequestedForId}, ");
            

            // Trims the trailing ", " left by the last appended part, along with any trailing
            // spaces or commas of that value.
            return sb.ToString().TrimEnd(' ', ',');
        }
    }
}
