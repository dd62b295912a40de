/*
 * Wrapper returning the builds of a team project, optionally narrowed by build number, which
 * defaults to null.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Build.WebApi;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services
{
    public interface IBuildHttpClient
    {
        List<Build> GetBuilds(string teamProjectName, string buildNumber = null);
    }
}
