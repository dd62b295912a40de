/*
 * Pulls changes from an existing remote test case into the local test case container. Initialize
 * only traces and always returns true. Synchronize asks the pull synchronizer for an update
 * action, which may be null, and applies it to the container only when one was returned. It then
 * flushes the updater, registers the test case in the remote scope, and re-parses the container. A
 * file that no longer parses only produces a warning here. If a BelroDorException escapes, the
 * remote scope manager is told not to remove this test case before the exception is rethrown.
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
    /// <summary>
    /// Synchronizing an existing work item: pulling changes 
    /// </summary>
    [BelroDorTask(Priority.ChangeScenario)]
    public class ChangeScenarioTask : ScenarioTaskBase
    {
        private readonly TestCaseIdentifier _testCaseId;
        private readonly string _tagPrefix;
        /// <summary>
        /// Produces the update action for the local container; a null action means there is nothing
        /// to apply.
        /// </summary>
        private readonly PullSynchronizer _synchronizer;
        /// <summary>
        /// Used only to re-parse the local container after the changes.
        /// </summary>
        private readonly LocalTestCaseContainerParserProvider _parserProvider;

        public ChangeScenarioTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, 
            string tagPrefix, ILocalTestCaseTaskFactory localTestCaseTaskFactory, 
            PullSynchronizer synchronizer, LocalTestCaseContainerParserProvider parserProvider)
            : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.Changed)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _synchronizer = synchronizer;
            _parserProvider = parserProvider;

        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"#{_testCaseId} => {LocalTestCase.Name}");
            return true;
        }
        
        protected override void Synchronize(SynchronizationContext context)
        {
            try
            {
                Action<ILocalTestCaseContainerUpdater> performUpdateAction =
                    _synchronizer.ChangeScenario(TestCaseSyncContext, _testCaseId);
                // The && short-circuits on a null action, so the update is skipped and
                // updaterChanged is false, which later selects the "No changes to pull." message.
                bool updaterChanged = !(performUpdateAction is null) && UpdateLocalTestCaseContainer(context, performUpdateAction);

                // Flush, scope registration and the validity check run whether or not anything
                // changed; only the final trace message depends on updaterChanged.
                FlushLocalTestCaseContainerUpdater(context);
                RegisterTestCaseToRemoteScope(context);
                CheckLocalTestCaseContainer(context);
                
                if (updaterChanged)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "Changes pulled.", TraceHighlight.Success);
                }
                else
                {
                    TraceUpToDate(context, "No changes to pull.");
                }
            }
            catch (BelroDorException)
            {
                // Marks the test case so the remote scope manager does not remove it after this
                // failed pull, then the original exception is rethrown unchanged.
                context.RemoteScopeManager.DoNotRemoveTestCase(_testCaseId, TestCaseSyncContext);
                throw;
            }
        }

        private void CheckLocalTestCaseContainer(SynchronizationContext context)
        {
            // The callback's second parameter, named _, supplies the source file path for the
            // message. Unlike LinkLocalTestCaseTask, this callback only traces a warning and
            // returns true instead of throwing.
            CheckLocalTestCaseContainer(context, _parserProvider, (ex, _) =>
            {
                context.Tracer.TraceWarning(WarningCode.InvalidFileAfterChanges, $"Source file '{_.SourceFile.ProjectRelativePath}' has became invalid after the changes. Please check and correct the file and perform a push operation.", ex);
                return true;
            });
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
