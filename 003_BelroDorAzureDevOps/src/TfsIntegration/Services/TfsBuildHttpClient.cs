/*
 * Wraps the build REST client behind IBuildHttpClient, turning its asynchronous build query into a
 * blocking call and exposing the underlying client for anything the interface does not cover.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.TfsIntegration.Services
{
    public class TfsBuildHttpClient : IBuildHttpClient
    {
        private readonly BuildHttpClient _buildHttpClient;

        public TfsBuildHttpClient(VssConnection vssConnection) : this(vssConnection.GetClient<BuildHttpClient>())
        {
        }

        public BuildHttpClient AsNative()
        {
            return _buildHttpClient;
        }

        public TfsBuildHttpClient(BuildHttpClient buildHttpClient)
        {
            _buildHttpClient = buildHttpClient;
        }

        public List<Build> GetBuilds(string teamProjectName, string buildNumber = null)
        {
            // A null buildNumber leaves the build-number filter unset, so every build the server
            // returns for the project is listed.
            return _buildHttpClient.GetBuildsAsync(teamProjectName, buildNumber: buildNumber).Result;
        }
    }
}
