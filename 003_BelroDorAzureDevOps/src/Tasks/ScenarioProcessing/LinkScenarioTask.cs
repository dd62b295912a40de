using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Synchronization.TestSuiteDiscovery;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing
{
    /// <summary>
    /// Links a scenario that has no test case yet to a new remote test case and writes the link tag
    /// back into the local file.
    /// </summary>
    public class LinkScenarioTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly string _tagPrefix;
        private readonly LocalTestCaseContainerParserProvider _parserProvider;

        public LinkScenarioTask(
            string tagPrefix,
            TestCaseSyncContext testCaseSyncContext,
            PushSynchronizer synchronizer,
            IScenarioTaskFactory scenarioTaskFactory,
            LocalTestCaseContainerParserProvider parserProvider) : base(testCaseSyncContext, scenarioTaskFactory)
        {
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
            _parserProvider = parserProvider;
        }

        /// <summary>
        /// Returning false skips the task; linking requires writing to the local file, so it is
        /// skipped when local changes are disabled or no updater exists.
        /// </summary>
        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, LocalTestCase.Name + " => link to new test case");

            if (context.Settings.DisableLocalChanges)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped because local changes were disabled.", TraceHighlight.Minor);
                return false;
            }

            if (LocalTestCaseContainer.Updater == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped because the local test case does not support modifications. Link the local test case to a new Azure DevOps Test Case manually.", TraceHighlight.Minor);
                return false;
            }

            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            // The remote test case is created before the local file is touched, so a failure here
            // leaves the file unchanged.
            var testCaseId = _synchronizer.LinkScenario(TestCaseSyncContext);

            var testCaseLink = new TestCaseLink(testCaseId, _tagPrefix);

            context.LocalTestCaseContainer.Updater.SetTestCaseLink(LocalTestCase, testCaseLink);
            // The flush result is kept on the context to record whether the local container was
            // changed.
            context.LocalTestCaseContainerUpdated = context.LocalTestCaseContainer.Updater.Flush();

            RegisterTestCaseToTestSuite(context);

            // Re-parses the updated file; if it no longer parses, a BelroDorException asks the
            // user to correct it manually.
            CheckLocalTestCaseContainer(context);

            context.Tracer.TraceTaskDoneMessage(this, $"Linked to test case #{testCaseId}", TraceHighlight.Success);
        }

        private void CheckLocalTestCaseContainer(SynchronizationContext context)
        {
            CheckLocalTestCaseContainer(
                context,
                _parserProvider,
                (ex, args) => throw new BelroDorException($"Source file '{args.SourceFile.ProjectRelativePath}' has became invalid after the changes. Please check and correct the file manually.", ex));
        }

        public override string ToString()
        {
            return GetType().Name + "('" + LocalTestCase.Name + "', '" + _tagPrefix + "')";
        }
    }
}
