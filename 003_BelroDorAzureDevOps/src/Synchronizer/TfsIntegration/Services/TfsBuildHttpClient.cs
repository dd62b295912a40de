/*
 * Wraps the SDK BuildHttpClient behind IBuildHttpClient. GetBuilds blocks on the async query, and
 * AsNative hands back the wrapped client for calls the interface does not cover.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.VisualStudio.Services.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    /// <summary>
    /// A specialized version of the BuildHttpClient that can be abstracted with mocked entities for testing.
    /// </summary>
    public class TfsBuildHttpClient : IBuildHttpClient
    {
        private readonly BuildHttpClient _buildHttpClient;

        public TfsBuildHttpClient(VssConnection vssConnection)
            : this (vssConnection.GetClient<BuildHttpClient>())
        {
        }

        public BuildHttpClient AsNative()
        {
            return _buildHttpClient;
        }

        public TfsBuildHttpClient(BuildHttpClient buildHttpClient)
        {
            this._buildHttpClient = buildHttpClient;
        }

        public List<Build> GetBuilds(string teamProjectName, string buildNumber = null)
        {
            // buildNumber is passed by name, so when it is null the SDK's default applies and no
            // build-number filter is sent. .Result wraps failures in AggregateException.
            return _buildHttpClient.GetBuildsAsync(teamProjectName, buildNumber: buildNumber).Result;
        }
    }
}
