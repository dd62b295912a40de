/*
 * Returns builds for a team project name, with an optional build number that defaults to null.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Build.WebApi;

namespace BelroDor.Integration.AzureDevOps.RestApi
{
    public interface IBuildHttpClient
    {
        List<Build> GetBuilds(string teamProjectName, string buildNumber = null);
    }
}
