/*
 * Wraps an Azure DevOps BuildHttpClient behind IBuildHttpClient, built either from a VssConnection
 * or from a client that already exists, and hands the wrapped client back through AsNative.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.VisualStudio.Services.Client;
using Microsoft.VisualStudio.Services.WebApi;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    ///<inheritdoc/>
    public class AdoBuildHttpClient : IBuildHttpClient
    {
        private readonly BuildHttpClient _buildHttpClient;

        public AdoBuildHttpClient(VssConnection vssConnection) : this(vssConnection.GetClient<BuildHttpClient>())
        {
        }

        public BuildHttpClient AsNative()
        {
            return _buildHttpClient;
        }

        public AdoBuildHttpClient(BuildHttpClient buildHttpClient)
        {
            _buildHttpClient = buildHttpClient;
        }

        public List<Build> GetBuilds(string teamProjectName, string buildNumber = null)
        {
            // Blocks on the async call through Result, so a failed request surfaces as an
            // AggregateException; the two nulls leave the filters between project and build number
            // unset.
            return _buildHttpClient.GetBuildsAsync(teamProjectName, null, null, buildNumber).Result;
        }
    }
}
