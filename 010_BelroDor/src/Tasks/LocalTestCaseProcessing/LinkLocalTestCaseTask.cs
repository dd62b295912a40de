/*
 * Links a local test case that has no remote counterpart to a newly created remote work item, then
 * writes the link back into the local file. Initialize publishes the container on the shared
 * context, traces, and stores the tag prefix as the link prefix. It returns false to skip when
 * local changes are disabled or the container's updater is missing or read-only. Synchronize
 * creates the link and reports the new id to the summary aggregator and the optional onCreated
 * callback. It then updates and flushes the container, registers the test case in the remote
 * scope, and re-parses the file. An unparsable file is turned into an InvalidFileAfterChanges
 * exception.
 */
using System;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using TestCaseIdentifier = BelroDor.Synchronization.TestCaseIdentifier;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public class LinkLocalTestCaseTask : ScenarioTaskBase
    {
        protected readonly PushSynchronizer _synchronizer;
        private readonly string _tagPrefix;
        /// <summary>
        /// Optional callback receiving the new test case id and the tag prefix; it may be null.
        /// </summary>
        private readonly Action<TestCaseIdentifier, string> _onCreated;
        private readonly LocalTestCaseContainerParserProvider _parserProvider;

        public LinkLocalTestCaseTask(string tagPrefix, TestCaseSyncContext testCaseSyncContext,
            Action<TestCaseIdentifier, string> onCreated, PushSynchronizer synchronizer,
            ILocalTestCaseTaskFactory localTestCaseTaskFactory, LocalTestCaseContainerParserProvider parserProvider)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Linked)
        {
            _tagPrefix = tagPrefix;
            _onCreated = onCreated;
            _synchronizer = synchronizer;
            _parserProvider = parserProvider;
        }
        
        protected override bool Initialize(SynchronizationContext context)
        {
            // Sets the container on the shared synchronization context before any skip check, so
            // it is set even when the task is skipped.
            context.LocalTestCaseContainer = TestCaseSyncContext.LocalTestCaseContainer;
            context.Tracer.TraceTaskStartMessage(this, $"{LocalTestCase.Name} => link to new {TestCaseSyncContext.TargetTerm}");
            // The link prefix is also stored before the skip checks.
            TestCaseSyncContext.LinkPrefix = _tagPrefix;

            if (context.Settings.DisableLocalChanges)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped because local changes were disabled.", TraceHighlight.Warning);
                return false;
            }

            // Without a writable updater the new link could not be written back into the local
            // file, so the remote item is not created at all.
            if (LocalTestCaseContainer.Updater is null ||
                LocalTestCaseContainer.Updater is IReadOnlyLocalTestCaseContainerUpdater /* is not actually editable */)
            {
                // The as-cast yields null both for a null updater and for a writable one, so the
                // default message is used unless a read-only updater supplies its own
                // CustomSkipMessage.
                string skipMessage = (LocalTestCaseContainer.Updater as IReadOnlyLocalTestCaseContainerUpdater)?.CustomSkipMessage
                                     ?? $"Skipped because the local test case does not support modifications. Link the local test case to a new Azure DevOps {TestCaseSyncContext.TargetTerm} manually.";
                context.Tracer.TraceTaskDoneMessage(this, skipMessage, TraceHighlight.Warning);
                return false;
            }

            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            // Creates the remote item and returns its id; from here on the remote side exists, so
            // the later local steps run after it.
            TestCaseIdentifier testCaseId = _synchronizer.LinkScenario(TestCaseSyncContext, _tagPrefix);

            context.SummaryAggregator.RegisterTestCaseUpdate(testCaseId);
            _onCreated?.Invoke(testCaseId, _tagPrefix);

            UpdateLocalTestCaseContainerWithActions(context);
            FlushLocalTestCaseContainerUpdater(context);
            RegisterTestCaseToRemoteScope(context);
            CheckLocalTestCaseContainer(context);
            context.Tracer.TraceTaskDoneMessage(this, $"Linked to {TestCaseSyncContext.TargetTerm} #{testCaseId}", TraceHighlight.Success);
        }

        private void CheckLocalTestCaseContainer(SynchronizationContext context)
        {
            // Here an invalid file after the changes is fatal: the callback throws instead of
            // warning as ChangeScenarioTask does.
            CheckLocalTestCaseContainer(context, _parserProvider, (ex, _) =>
            {
                throw new BelroDorException(ErrorCode.InvalidFileAfterChanges, $"Source file '{_.SourceFile.ProjectRelativePath}' has became invalid after the changes. Please check and correct the file manually.", ex);
            });
        }

        public override string ToString()
        {
            return GetType().Name + "('" + LocalTestCase.Name + "', '" + _tagPrefix + "')";
        }
    }
}
