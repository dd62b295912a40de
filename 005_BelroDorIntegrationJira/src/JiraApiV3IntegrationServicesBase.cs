/*
 * Declares an abstract class derived from JiraIntegrationServices with no added members, so a
 * concrete subclass is needed to use it.
 */
namespace BelroDor.Integration.Jira
{
    using BelroDor.AzureDevOps;
    using BelroDor.AzureDevOps.Tracing;
    using BelroDor.Integration.Jira.RestApi;

    using static System.Net.WebUtility;

    public abstract class JiraApiV3IntegrationServicesBase : JiraIntegrationServices
    {
        /// <summary>
        /// Forwards all three arguments unchanged to the JiraIntegrationServices constructor.
        /// </summary>
        protected JiraApiV3IntegrationServicesBase(JiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings)
            : base(jiraApiConnection, tracer, settings)
        {
        }
    }
}
