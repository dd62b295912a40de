using Microsoft.TeamFoundation.Build.WebApi;
using System.Collections.Generic;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    /// <summary>
    /// BuildHttpClient interface
    /// </summary>
    public interface IBuildHttpClient
    {
        /// <summary>
        /// Gets a list of builds.
        /// </summary>
        /// <param name="teamProjectName">The project ID or name.</param>
        /// <param name="buildNumber">
        /// If specified, filters to builds that match a name
        /// pattern.
        /// </param>
        /// <returns>The list of builds.</returns>
        List<Build> GetBuilds(string teamProjectName, string buildNumber = null);
    }
}
