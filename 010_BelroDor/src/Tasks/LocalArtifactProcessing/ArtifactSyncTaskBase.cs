/*
 * Runs one local artifact through a fixed synchronization life cycle and turns the outcome into a
 * TaskResult plus summary counters. Perform calls the subclass's Initialize and, only when it
 * returns true, Synchronize. Exceptions from either are sorted into skipped, quit, retried or
 * failed outcomes. The protected helpers are the steps subclasses chain inside Synchronize: apply
 * updates to the source document, flush it, register the test case with the remote scope, and
 * re-parse the file to verify it. Each update, verification parse and flush of the source document
 * runs under a lock on the SourceDocument instance, so tasks sharing one document do not
 * interleave.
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
    [BelroDorTask(4)]
    public abstract class ArtifactSyncTaskBase : BelroDorTaskBase
    {
        /// <summary>
        /// Shared per-artifact state. The source document, local artifact, identifier, retry
        /// counter and queued document update actions are all read from it.
        /// </summary>
        protected readonly ArtifactSyncContext ArtifactSyncContext;
        protected readonly ILocalTestCaseTaskFactory LocalTestCaseTaskFactory;
        /// <summary>
        /// Reported to the summary by IncrementSynchronizedScenarios together with the up-to-date
        /// flag and identifier.
        /// </summary>
        protected ScenarioAction ScenarioAction;
        /// <summary>
        /// Set only by TraceUpToDate, so the summary can tell an unchanged scenario from one that
        /// was actually updated.
        /// </summary>
        protected bool IsScenarioUpToDate;

        protected ISourceDocument SourceDocument => ArtifactSyncContext.SourceDocument;

        protected ILocalArtifact LocalArtifact => ArtifactSyncContext.LocalArtifact;

        public override TaskResult Perform(CommandContext context)
        {
            // Cleared at the start of every run, so a flag left by an earlier Perform call cannot
            // leak into this run's summary.
            IsScenarioUpToDate = false;
            try
            {
                // A false result means the subclass has already traced why it stops. Nothing is
                // synchronized, and the artifact is counted through the overridable
                // IncrementSkippedScenarios.
                if (!Initialize(context))
                {
                    IncrementSkippedScenarios(context);
                    return TaskResult.Skipped;
                }

                Synchronize(context);
                IncrementSynchronizedScenarios(context);
                return TaskResult.Completed;
            }
            catch (BelroDorSkipException ex)
            {
                IncrementSkippedScenarios(context);
                context.Tracer.TraceTaskDoneMessage(this, ex.SkipMessage, TraceHighlight.Warning);
                return TaskResult.Skipped;
            }
            catch (QuitFromConflictException)
            {
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneWithSummaryError(this, "Synchronization cancelled.");
                return TaskResult.FailedAndQuit;
            }
            catch (RetryLocalArtifactSynchronizationException)
            {
                // IncrementRetry reports whether another attempt is allowed. Once it returns
                // false, the artifact fails instead of being queued again.
                if (!ArtifactSyncContext.IncrementRetry())
                {
                    context.SummaryAggregator.IncrementFailed();
                    context.Tracer.TraceTaskDoneWithSummaryError(this, "Maximum retry attempt reached.");
                    return TaskResult.WorkItemSynchronizationError;
                }

                context.Tracer.LogVerbose("Retrying synchronization...");

                // The new task is built for the same context, so the retry count kept there
                // carries over. It is queued to run directly after this one.
                IBelroDorTask task = LocalTestCaseTaskFactory.CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext);
                context.TaskQueue.EnqueueTasksAsNext(task);
                return TaskResult.Skipped; // this task is finished (do not count as failed)
            }
            catch (BelroDorException ex)
            {
                // Catches any remaining BelroDorException, so this clause must stay after the more
                // specific skip, conflict and retry clauses.
                context.SummaryAggregator.IncrementFailed();
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", ex);

                // Besides the failed count, the error is recorded with its error id and the
                // artifact context.
                context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(
                    new TraceErrorItem(ex.Message, ex,
                        ex.GetErrorId(), ArtifactSyncContext));

                return TaskResult.WorkItemSynchronizationError;
            }
        }

        protected abstract void Synchronize(CommandContext context);
        protected abstract bool Initialize(CommandContext context);

        protected virtual void TraceUpToDate(CommandContext context, string message)
        {
            IsScenarioUpToDate = true;
            context.Tracer.TraceTaskDoneMessage(this, message, TraceHighlight.Warning);
        }

        protected virtual void IncrementSkippedScenarios(CommandContext context)
        {
            context.SummaryAggregator.IncrementSkipped();
        }

        protected void IncrementSynchronizedScenarios(CommandContext context)
        {
            // A local test case contributes its TestCount, and any other artifact counts as one.
            // For example, a test case with TestCount 3 adds 3.
            int fileTestCount = (LocalArtifact as ILocalTestCase)?.TestCount ?? 1;
            context.SummaryAggregator.IncrementSynchronized(fileTestCount, IsScenarioUpToDate, ScenarioAction, ArtifactSyncContext.Identifier);
        }

        protected void TraceStartMessage(CommandContext context, string source, string target)
        {
            // When Level is 5, the source document's trace path is inserted, giving "source; path
            // => target" instead of "source => target".
            context.Tracer.TraceTaskStartMessage(this, Level == 5 ? source + "; " + context.Tracer.GetPathForTrace(SourceDocument.SourceReference) + " => " + target : source + " => " + target);
        }

        protected void RegisterTestCaseToRemoteScope(CommandContext context)
        {
            context.RemoteScopeManager.AddTestCase(ArtifactSyncContext.Synchronizer, ArtifactSyncContext);
        }

        protected void UpdateLocalTestCaseContainerWithActions(CommandContext context)
        {
            // Runs the context's queued update actions in list order. Each one goes through
            // UpdateLocalTestCaseContainer, so it runs under the lock and has its errors
            // translated. The dirty results are ignored here, and a later
            // FlushLocalTestCaseContainerUpdater call writes the changes.
            ArtifactSyncContext.LocalTestCaseContainerUpdateActions.ForEach(item =>
            {
                context.Tracer.LogVerbose($"Executing source document update: {item.Name} ({SourceDocument?.SourceReference.ProjectRelativePath})");
                UpdateLocalTestCaseContainer(context, item.DocumentUpdater);
            });
        }

        protected bool UpdateLocalTestCaseContainer(CommandContext context, Action<ISourceDocumentUpdater> updateAction)
        {
            if (updateAction == null)
            {
                throw new ArgumentNullException(nameof(updateAction));
            }

            // A document without an updater cannot be changed. This is reported as an unsupported
            // local test case instead of failing on a null reference.
            ISourceDocumentUpdater documentUpdater = SourceDocument?.Updater;
            if (documentUpdater == null)
            {
                throw new BelroDorException(ErrorCode.LocalTestCaseUnsupported, "The current local test case container does not support operations that would change the source file.");
            }

            try
            {
                // Locks on the document instance so that tasks sharing it apply, verify and flush
                // one at a time.
                lock (SourceDocument)
                {
                    updateAction(documentUpdater);
                }
            }
            catch (NotSupportedException)
            {
                // An operation the updater refuses and an unsupported tag prefix both surface as
                // the same unsupported-source-file error. Any other BelroDorException passes
                // through unchanged.
                throw new BelroDorException(ErrorCode.LocalTestCaseUnsupportedSourceFile, "The current local test case container does not support this source file change operation."); 
            }
            catch (BelroDorException ex) when (ex.ErrorCode == ErrorCode.TagParsingUnsupportedTagPrefix)
            {
                throw new BelroDorException(ErrorCode.LocalTestCaseUnsupportedSourceFile, "The current local test case container does not support this source file change operation.", ex);
            }

            // Returns the updater's dirty flag, which ChangeLocalTestCaseTask uses as its
            // "changed" result.
            return documentUpdater.IsDirty;
        }

        protected void CheckLocalTestCaseContainer(CommandContext context, SourceDocumentParserProvider parserProvider, Func<BelroDorException, SourceDocumentParserArgs, bool> handleError)
        {
            // With verification switched off in the tool settings, no parse happens, so an invalid
            // rewritten file is not detected here.
            if (context.Settings.Configuration.ToolSettings.SkipVerifyingUpdatedSourceFiles)
            {
                context.Tracer.LogVerbose("Skip verifying updated source file.");
                return;
            }

            context.Tracer.LogVerbose("Verifying updated source file...");
            var args = new SourceDocumentParserArgs(context.Project, SourceDocument.SourceReference, context);

            try
            {
                // Re-parses the document from its source reference. The parse result itself is
                // discarded, and only exceptions matter.
                ISourceDocumentParser parser = parserProvider.GetService(args);
                lock (SourceDocument)
                {
                    parser.Parse(args);
                }
            }
            catch (BelroDorSkipException)
            {
            }
            catch (BelroDorException ex)
            {
                // Skip exceptions from the parser are ignored. Other BelroDorExceptions go to
                // handleError, which swallows them by returning true, rethrows them by returning
                // false, or may throw its own exception instead.
                if (!handleError(ex, args))
                {
                    throw;
                }
            }
        }

        protected void FlushLocalTestCaseContainerUpdater(CommandContext context)
        {
            // If no update marked the document dirty, there is nothing to write, and the dry-run
            // message is not shown either.
            if (!SourceDocument.Updater.IsDirty)
            {
                return;
            }

            // In dry-run mode the pending changes are not written to the file, only reported.
            if (context.Settings.IsDryRun)
            {
                context.Tracer.TraceInformation("Skip updating local test case container (feature file) because dry-run mode is enabled.");
            }
            else
            {
                lock (SourceDocument)
                {
                    SourceDocument.Updater.Flush();
                }
            }
        }
    }
}
