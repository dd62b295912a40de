/*
 * Builds the Azure DevOps managed-query remote scope for the active configuration and installs it
 * on the command context. Perform names the query from a fixed prefix plus the configuration key
 * and places it in a fixed folder. It then builds an AdoManagedQueryRemoteScope from the injected
 * query manager, settings and synchronizer manager, and initializes it before reading its state
 * for the trace. A BelroDorException anywhere in that sequence becomes a Failed result.
 */
using BelroDor.Integration.AzureDevOps.RemoteScopes;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.RemoteScopes
{
    /// <summary>
    /// The factory in AdoRemoteScopeTaskFactory resolves this task from the object container when
    /// the configured scope type is "ManagedQuery".
    /// </summary>
    [BelroDorTask(TaskInitializationOrder.RemoteScope, OnDemandResolved = true)]
    public class AdoLoadManagedQueryScopeTask : BelroDorTaskBase
    {
        /// <summary>
        /// Every managed query for every configuration lives in this one folder.
        /// </summary>
        public const string QueryFolderName = ".BelroDor.Internal";
        public const string QueryNamePrefix = ".BelroDor.Internal.";

        private BelroDorSettings _settings;
        private IManagedWorkItemSynchronizerManager _synchronizerManager;
        private AdoQueryManager _queryManager;

        public AdoLoadManagedQueryScopeTask(BelroDorSettings settings, IManagedWorkItemSynchronizerManager synchronizerManager, AdoQueryManager queryManager)
        {
            _settings = settings;
            _synchronizerManager = synchronizerManager;
            _queryManager = queryManager;
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading Azure DevOps managed query remote scope...");

            try
            {
                // One query per configuration, named by prefix plus configuration key; for
                // example, key "main" gives ".BelroDor.Internal.main".
                string queryName = QueryNamePrefix + context.Settings.Configuration.ConfigurationKey;
                // The query name is built from context.Settings, while the scope object below
                // receives the injected _settings.
                string queryFolder = QueryFolderName;

                var queryScope = new AdoManagedQueryRemoteScope(queryName, queryFolder, _queryManager, context.Tracer, _settings, _synchronizerManager);
                // Initialization runs before the trace below reads IsNew, QueryPath and
                // TestCaseCount from the scope.
                queryScope.InitializeScope();

                // A new query has no test cases yet, so only its path is reported; an existing one
                // also reports its count.
                context.Tracer.TraceTaskDoneMessage(
                    this,
                    queryScope.IsNew
                        ? "Query '" + queryScope.QueryPath + "' is going to be created."
                        : $"Query '{queryScope.QueryPath}' loaded with {queryScope.TestCaseCount} test cases.",
                    highlight: TraceHighlight.Success);

                // Set only on success; after a BelroDorException the remote scope is left unset
                // and the task reports Failed.
                context.RemoteScopeManager.RemoteScope = queryScope;

                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                // Only BelroDorException is caught here; any other exception propagates out of
                // Perform.
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }
    }
}
