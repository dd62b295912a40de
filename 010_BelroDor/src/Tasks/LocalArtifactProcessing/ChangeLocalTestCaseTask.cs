/*
 * Pulls remote changes of one linked test case into its local source document. Initialize only
 * traces the start, so Synchronize always runs. The pull synchronizer yields an optional update
 * action, which is applied and flushed; then the test case is registered with the remote scope and
 * the file is re-parsed. A verification failure is downgraded to a warning. Any other
 * BelroDorException first marks the test case as not to be removed from the remote scope, then
 * goes to the base class's error handling.
 */
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.WorkItemTracking;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    [BelroDorTask(4)]
    public class ChangeLocalTestCaseTask : ArtifactSyncTaskBase
    {
        private readonly TestCaseIdentifier _testCaseId;
        private readonly string _tagPrefix;
        private readonly PullSynchronizer _synchronizer;
        private readonly SourceDocumentParserProvider _parserProvider;

        public ChangeLocalTestCaseTask(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier _testCaseId, string _tagPrefix, ILocalTestCaseTaskFactory localTestCaseTaskFactory, PullSynchronizer _synchronizer, SourceDocumentParserProvider _parserProvider) : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Changed)
        {
            this._testCaseId = _testCaseId;
            this._tagPrefix = _tagPrefix;
            this._synchronizer = _synchronizer;
            this._parserProvider = _parserProvider;
        }

        protected override bool Initialize(CommandContext context)
        {
            TraceStartMessage(context, $"#{_testCaseId}", LocalArtifact.Name);
            return true;
        }

        protected override void Synchronize(CommandContext context)
        {
            try
            {
                var syncResultUpdateAction = _synchronizer.ChangeScenario(ArtifactSyncContext, _testCaseId);
                // A null action means the synchronizer has nothing to apply. The &&
                // short-circuits, so the document is left untouched and the task reports "No
                // changes to pull".
                bool changed = syncResultUpdateAction != null && UpdateLocalTestCaseContainer(context, syncResultUpdateAction);
                FlushLocalTestCaseContainerUpdater(context);
                RegisterTestCaseToRemoteScope(context);
                CheckLocalTestCaseContainer(context);

                if (changed)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "Changes pulled.");
                }
                else
                {
                    TraceUpToDate(context, "No changes to pull.");
                }
            }
            catch (BelroDorException)
            {
                // Keeps the remote test case from being removed from scope when its pull failed.
                // This happens before the exception reaches Perform's skip, retry or failure
                // handling.
                context.RemoteScopeManager.DoNotRemoveTestCase(_testCaseId, ArtifactSyncContext);
                throw;
            }
        }

        /// <summary>
        /// Unlike linking, an invalid file after a pull only warns the user to correct it and push.
        /// The handler returns true, so the exception is swallowed and the task can still complete.
        /// </summary>
        private void CheckLocalTestCaseContainer(CommandContext context)
        {
            CheckLocalTestCaseContainer(
                context,
                _parserProvider,
                (ex, args) =>
                {
                    context.Tracer.TraceWarning(
                        WarningCode.InvalidSourceDocumentAfterSynchronization,
                        $"Source document '{args.SourceReference.ProjectRelativePath}' has become invalid after the changes. Please check and correct the file and perform a push operation.",
                        exception: ex, context: ArtifactSyncContext);

                    return true;
                });
        }

        public override string ToString()
        {
            // Produces, for example, ChangeLocalTestCaseTask('Login', <test case id>, 'tc').
            return string.Format("{0}('{1}', {2}, '{3}')", GetType().Name, LocalArtifact.Name, _testCaseId, _tagPrefix);
        }
    }
}
