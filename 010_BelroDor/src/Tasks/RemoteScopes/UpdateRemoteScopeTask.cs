/*
 * Updates the remote scope of Test Cases and deals with Test Cases whose scenarios dropped out of
 * synchronization. Perform skips unless the remote scope was loaded, then calls
 * RemoteScope.Update, which reports each removed synchronizer through a callback. The removals are
 * counted, and then either tagged and saved or only listed, depending on whether the run is
 * unfiltered or forced. Normal errors are traced and registered as auxiliary asset errors, so the
 * task returns AuxiliaryAssetError instead of throwing.
 */
using System;
using System.Collections.Generic;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Integration;
using BelroDor.Parsing;
using BelroDor.Projects;
using System.Linq;


namespace BelroDor.Tasks.RemoteScopes
{
    [BelroDorTask(TaskExecution.UpdateRemoteScope, OnDemandResolved = true)]
    public class UpdateRemoteScopeTask : BelroDorTaskBase, IUpdateRemoteScopeTask
    {
        /// <summary>
        /// Tag added to each removed Test Case in a non-dry run.
        /// </summary>
        public const string REMOVED_TEST_CASE_TAG = "belrodor:removed";
        /// <summary>
        /// The configuration key is appended to this prefix to record which configuration removed
        /// the Test Case.
        /// </summary>
        public const string REMOVED_FROM_TEST_CASE_TAG_PREFIX = "belrodor:removed-from:";
        protected readonly RemoteScopeManager _remoteScopeManager;
        /// <summary>
        /// Supplies the source hash written to removed Test Cases.
        /// </summary>
        private readonly ISyncHashCalculator _syncHashCalculator;

        public UpdateRemoteScopeTask(RemoteScopeManager remoteScopeManager, ISyncHashCalculator syncHashCalculator)
        {
            _remoteScopeManager = remoteScopeManager;
            _syncHashCalculator = syncHashCalculator;
        }

        public override TaskResult Perform(CommandContext context)
        {
            // Without a loaded remote scope there is nothing to update, so the task reports
            // Skipped rather than an error.
            if (!PrepareLoadRemoteScopeTask.IsRemoteScopeLoaded(context))
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, "Updating remote scope...");

                List<ManagedWorkItemSynchronizer> removedTestCases = new List<ManagedWorkItemSynchronizer>();

                // The same flag goes to Update and later chooses between tagging and merely
                // listing the removed Test Cases. A filtered run processes removals only if
                // ForceProcessingRemovalsOnFilter is set.
                var useFilteredBindings = 
                    !context.IsFilteredCommand || context.Settings.Configuration.ToolSettings.ForceProcessingRemovalsOnFilter;
                    // don't mark the removed test cases as removed on filter, because it can be a false positive as filtering 
                    // means we don't have all local test cases at hand

                bool hasChange =
                    _remoteScopeManager.RemoteScope.Update(
                        useFilteredBindings, 
                        out var resultDescription, out var technicalDetails, mwiStx => removedTestCases.Add(mwiStx));

                context.Tracer.TraceTaskDoneMessage(this, resultDescription, 
                    hasChange ? TraceHighlight.Changed : TraceHighlight.NotChanged);

                // The removal count is recorded, together with whether removals were processed,
                // before any tagging, so it is counted even if tagging later fails.
                if (removedTestCases.Count > 0)
                {
                    context.SummaryAggregator.IncrementRemoved(removedTestCases.Count, useFilteredBindings);
                    if (useFilteredBindings)
                        HandleRemovedTestCases(removedTestCases, context);
                    else
                        HandleRemovedTestCasesInFilteredCommand(removedTestCases, context);
                }

                // Technical details from Update are traced as a hint only when present.
                if (technicalDetails != null)
                    context.Tracer.TraceHint(technicalDetails);

                return TaskResult.Completed;
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                // The error is recorded both in the trace and in the summary aggregator, so it is
                // counted in the summary.
                context.Tracer.TraceTaskDoneWithError(this, "Failed", ex);
                context.SummaryAggregator.RegisterAuxiliaryAssetError(
                    new TraceErrorItem("Error updating remote scope: " + ex.Message, ex, 
                            ex.GetErrorId(), null, null));
                return TaskResult.AuxiliaryAssetError;
            }
        }

        /// <summary>
        /// Tags, rehashes and saves each removed Test Case and then lists it; in dry-run only the
        /// listing happens. A BelroDorException on one Test Case becomes a warning, and the loop
        /// goes on with the rest.
        /// </summary>
        private void HandleRemovedTestCases(List<ManagedWorkItemSynchronizer> removedTestCases,
            CommandContext context)
        {
            // it's a little ugly, but we directly access the individual synchronizers instead of copying code from 
            // the SpecFlowProjectSynchronizer to here

            bool isDryRun = context.Settings.IsDryRun;

            context.Tracer.TraceTaskDoneMessage(this,
                $"The following {removedTestCases.Count} scenarios have been removed from synchronization. " +
                $"The related Test Cases have been removed from the {_remoteScopeManager.Description} and they are tagged with '{REMOVED_TEST_CASE_TAG}'. " +
                $"Consider permanently deleting these Test Cases." +
                (isDryRun ? " Actual Test Case changes skipped because dry-run mode is enabled." : ""), TraceHighlight.Important);

            foreach (ManagedWorkItemSynchronizer mwiStx in removedTestCases)
            {
                try
                {
                    if (!isDryRun)
                    {
                        // The tags build on the existing set: the removed tag first, then the
                        // per-configuration tag if a key exists.
                        var updatedTags = mwiStx.Tags.AddAfter(REMOVED_TEST_CASE_TAG);

                        var configKey = context.Settings.Configuration.ConfigurationKey;
                        if (configKey != null)
                        {
                            // For example, configuration key "main" gives the tag
                            // "belrodor:removed-from:main".
                            var configTag = REMOVED_FROM_TEST_CASE_TAG_PREFIX + configKey;
                            updatedTags = updatedTags.AddAfter(configTag);
                        }

                        mwiStx.SetTags(updatedTags.ToArray());
                        // Sets the stored source hash to the calculator's removed-item value
                        // before saving.
                        mwiStx.SetSourceHash(_syncHashCalculator.GetRemovedLocalItemHash(), warnIfNotInSyncFileOnSave: true);

                        // Save follows SetTags and SetSourceHash so that it covers both changes.
                        mwiStx.Save("The linked scenario has been removed from synchronization. " +
                                    "Consider deleting this Test Case.");
                    }

                    // Listed even in dry-run; skipped only when an exception above jumps to the
                    // catch.
                    context.Tracer.TraceTaskDoneMessage(this,
                        $"  #{mwiStx.Id}: {mwiStx.Title}", TraceHighlight.Important);
                }
                catch (BelroDorException ex)
                {
                    context.Tracer.TraceWarning(TraceWarningCodes.WI_TAGGING_FAILED,
                        $"Test Case #{mwiStx.Id}: '{mwiStx.Title}' could not be tagged with '{REMOVED_TEST_CASE_TAG}'.", 
                        ex);
                }
            }
        }

        /// <summary>
        /// Used for filtered runs: nothing is changed remotely, and the Test Cases are only listed
        /// with a hint to rerun without a filter.
        /// </summary>
        private void HandleRemovedTestCasesInFilteredCommand(List<ManagedWorkItemSynchronizer> removedTestCases, 
            CommandContext context)
        {
            context.Tracer.TraceTaskDoneMessage(this,
                $"The following {removedTestCases.Count} scenarios have been removed from synchronization, " +
                $"but not from {_remoteScopeManager.Description} because the synchronization is executed with a filter. " +
                $"In order to remove the related Test Cases from the remote scope, please run the synchronization without filter command line options.",
                TraceHighlight.Attention);

            foreach (ManagedWorkItemSynchronizer mwiStx in removedTestCases)
            {
                context.Tracer.TraceTaskDoneMessage(this,
                    $"  #{mwiStx.Id}: {mwiStx.Title}", TraceHighlight.Important);
            }
        }
    }
}
