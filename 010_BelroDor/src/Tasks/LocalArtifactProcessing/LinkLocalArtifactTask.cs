/*
 * Links an unlinked local artifact to a newly created remote work item and writes the link back
 * into its source document. Initialize records the tag prefix on the context. It skips when local
 * changes are disabled or when the document has no updater or only a read-only one. Synchronize
 * then creates the work item, notifies the optional callback, applies the context's queued
 * document updates and flushes them. Finally it registers the test case with the remote scope and
 * re-parses the file; an invalid file at that point fails the task.
 */
using System;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.ValueRetrieval;
using BelroDor.WorkItemTracking;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class LinkLocalArtifactTask : ArtifactSyncTaskBase
    {
        private readonly string _tagPrefix;
        private readonly Action<ManagedWorkItemIdentifier, string> _onCreated;
        private readonly SourceDocumentParserProvider _parserProvider;
        protected readonly PushSynchronizer Synchronizer;

        public LinkLocalArtifactTask(string _tagPrefix, ArtifactSyncContext artifactSyncContext, Action<ManagedWorkItemIdentifier, string> _onCreated, PushSynchronizer synchronizer, ILocalTestCaseTaskFactory localTestCaseTaskFactory, SourceDocumentParserProvider _parserProvider)
            : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Linked)
        {
            this._tagPrefix = _tagPrefix;
            this._onCreated = _onCreated;
            this._parserProvider = _parserProvider;
            Synchronizer = synchronizer;
        }

        protected override bool Initialize(CommandContext context)
        {
            TraceStartMessage(context, LocalArtifact.Name, $"link to new {ArtifactSyncContext.TargetTerm}");
            // Set before the skip checks, so the prefix is on the context even when the task ends
            // up skipped.
            ArtifactSyncContext.LinkPrefix = _tagPrefix;

            if (context.Settings.DisableLocalChanges)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"Skipped because local changes were disabled.", TraceHighlight.Warning);
                return false;
            }

            // A read-only updater is treated the same as no updater. Its CustomSkipMessage, if not
            // null, replaces the default text.
            if (SourceDocument.Updater == null || SourceDocument.Updater is IReadOnlySourceDocumentUpdater)
            {
                string skipMessage = (SourceDocument.Updater as IReadOnlySourceDocumentUpdater)?.CustomSkipMessage ?? $"Skipped because the local test case does not support modifications. Link the local test case to a new Azure DevOps {ArtifactSyncContext.TargetTerm} manually.";
                context.Tracer.TraceTaskDoneMessage(this, skipMessage, TraceHighlight.Warning);
                return false;
            }

            return true;
        }

        protected override void Synchronize(CommandContext context)
        {
            // The returned id feeds the summary, the callback and the final trace message.
            ManagedWorkItemIdentifier id = Synchronizer.LinkLocalArtifact(ArtifactSyncContext, _tagPrefix);
            context.SummaryAggregator.RegisterTestCaseUpdate(id);
            // The callback receives the new id and tag prefix before the source document is
            // touched.
            _onCreated?.Invoke(id, _tagPrefix);
            UpdateLocalTestCaseContainerWithActions(context);
            FlushLocalTestCaseContainerUpdater(context);
            RegisterTestCaseToRemoteScope(context);
            CheckLocalTestCaseContainer(context);
            context.Tracer.TraceTaskDoneMessage(this, $"Linked to {ArtifactSyncContext.TargetTerm} #{id}");
        }

        private void CheckLocalTestCaseContainer(CommandContext context)
        {
            // Any parse error after linking becomes LocalTestCaseInvalidAfterChange, which Perform
            // counts as a failure. By then the work item has already been created and the file
            // flushed.
            CheckLocalTestCaseContainer(
                context,
                _parserProvider,
                (ex, args) => throw new BelroDorException(ErrorCode.LocalTestCaseInvalidAfterChange, $"Source document '{args.SourceReference.ProjectRelativePath}' has become invalid after the changes. Please check and correct the file manually.", innerException: ex));
        }

        public override string ToString()
        {
            return GetType().Name + "('" + LocalArtifact.Name + "', '" + _tagPrefix + "')";
        }
    }
}
