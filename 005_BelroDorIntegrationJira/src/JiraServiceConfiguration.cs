/*
 * Registers the Jira implementations of the synchronizer's services in the BoDi container. These
 * cover the connection factory, field value loading, remote scope and test case collection tasks,
 * test case formatting and parsing, and test result publishing. The ADF field value loader is
 * registered under the name 'ADF', so it is only resolved when that name is requested.
 */
using BoDi;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.Tasks;
using BelroDor.Integration.Jira.Tasks.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Tasks.RemoteScopes;
using BelroDor.Tasks.TestCaseCollections;

namespace BelroDor.Integration.Jira
{
    public static class JiraServiceConfiguration
    {
        public static void RegisterServices(IObjectContainer container)
        {
            container.RegisterTypeAs<JiraConnectorFactory, IRemoteConnectionFactory>();
            container.RegisterTypeAs<AdfFieldValueLoader, IFieldValueLoader>("ADF");
            container.RegisterTypeAs<JiraRemoteScopeTaskFactory, IRemoteScopeTaskFactory>();
            container.RegisterTypeAs<JiraTestCaseCollectionTaskFactory, ITestCaseCollectionTaskFactory>();
            container.RegisterTypeAs<TestCaseFormatter, ITestCaseFormatter>();
            container.RegisterTypeAs<TestCaseParser, ITestCaseParser>();
            container.RegisterTypeAs<JiraPreparePublishTestResultsTask, IPreparePublishTestResultsTask>();
            // Registered for every Jira setup here, whatever TCM solution is configured.
            container.RegisterTypeAs<ZephyrScaleCreateTestRunTask, IPublishTestResultsTask>();
        }
    }
}
