/*
 * Builds the remote scope from a static test suite in Azure DevOps and installs it on the command
 * context. Perform looks up the suite named in the injected settings through the test suite
 * manager, which is allowed to create it when missing. It traces either a pending creation or the
 * loaded suite's id and test case count. It then wraps the suite in an
 * AdoStaticTestSuiteRemoteScope and initializes it. ShouldUseScope reports whether a test suite is
 * configured at all.
 */
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.RemoteScopes
{
    [BelroDorTask(TaskInitializationOrder.RemoteScope, OnDemandResolved = true)]
    public class AdoLoadTestSuiteScopeTask : BelroDorTaskBase
    {
        private readonly BelroDorSettings _settings;
        private readonly AdoTestSuiteManager _testSuiteManager;
        private readonly IManagedWorkItemSynchronizerManager _synchronizerManager;

        public AdoLoadTestSuiteScopeTask(BelroDorSettings settings, AdoTestSuiteManager testSuiteManager, IManagedWorkItemSynchronizerManager synchronizerManager)
        {
            _settings = settings;
            _testSuiteManager = testSuiteManager;
            _synchronizerManager = synchronizerManager;
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Loading Azure DevOps test suite remote scope...");

            try
            {
                // With createIfNotFound set, a missing suite comes back as a synchronizer flagged
                // IsNew instead of failing the lookup.
                var synchronizer = _testSuiteManager.GetOrCreateStaticTestSuite(_settings.Configuration.Remote.Scope.TestSuite, createIfNotFound: true);
                // A new suite is reported by title and plan only, with no suite id or test case
                // count.
                if (synchronizer.IsNew)
                {
                    context.Tracer.TraceTaskDoneMessage(this, $"Test Suite '{synchronizer.Title}' is going to be created in Test Plan #{synchronizer.TestPlanId}.", highlight: TraceHighlight.Success);
                }
                else
                {
                    // GetTestCaseCount is called only for suites that already exist.
                    context.Tracer.TraceTaskDoneMessage(this, $"Test Suite #{synchronizer.Id} '{synchronizer.Title}' (Test Plan #{synchronizer.TestPlanId}) loaded with {synchronizer.GetTestCaseCount()} test cases.", highlight: TraceHighlight.Success);
                }
                
                // The scope gets context.Settings, while the suite lookup above used the injected
                // _settings.
                var testSuiteScope = new AdoStaticTestSuiteRemoteScope(synchronizer, _synchronizerManager, context.Tracer, context.Settings);
                testSuiteScope.InitializeScope();

                // Set only on success; after a BelroDorException the remote scope is left unset
                // and the task reports Failed.
                context.RemoteScopeManager.RemoteScope = testSuiteScope;

                return TaskResult.Success;
            }
            catch (BelroDorException e)
            {
                // Only BelroDorException is caught; any other exception leaves Perform unhandled.
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", e);
                return TaskResult.Failed;
            }
        }

        /// <summary>
        /// Returns true whenever a TestSuite entry is present, whatever the configured scope type
        /// is.
        /// </summary>
        public static bool ShouldUseScope(CommandContext context)
        {
            return context.Settings.Configuration.Remote.Scope.TestSuite != null;
        }
    }
}
