/*
 * Declares an abstract class over JiraIntegrationServices that adds no members of its own, so it
 * must be subclassed before it can be used.
 */
namespace BelroDor.Integration.Jira
{
    using BelroDor.AzureDevOps;
    using BelroDor.AzureDevOps.Tracing;
    using BelroDor.Integration.Jira.RestApi;

    using static System.Net.WebUtility;

    public abstract class JiraApiV2IntegrationServicesBase : JiraIntegrationServices
    {
        /// <summary>
        /// Passes the connection, tracer and settings unchanged to the base constructor.
        /// </summary>
        protected JiraApiV2IntegrationServicesBase(JiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings)
            : base(jiraApiConnection, tracer, settings)
        {
        }
    }
}
