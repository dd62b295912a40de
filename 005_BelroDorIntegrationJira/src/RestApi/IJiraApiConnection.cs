#nullable disable
using System;
using BelroDor.Configuration;
using BelroDor.Integration.RestApiServices;

namespace BelroDor.Integration.Jira.RestApi
{
    /// <summary>
    /// Connection that exposes the Jira REST client and the selected project.
    /// </summary>
    public interface IJiraApiConnection : IRestApiConnection
    {
        JiraApi Api { get; }

        /// <summary>
        /// Version of the Jira REST API being used
        /// </summary>
        int ApiVersion { get; }

        string ProjectId { get; }

        /// <summary>
        /// Sets the project id returned by ProjectId.
        /// </summary>
        void SetProjectId(string projectId);
    }
}
