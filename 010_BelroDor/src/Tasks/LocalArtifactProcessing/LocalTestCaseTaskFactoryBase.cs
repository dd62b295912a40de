/*
 * Supplies the shared scope and filter gate that concrete task factories run before choosing a
 * synchronization task. HandleScopeAndFilter checks an artifact against the sync settings in a
 * fixed order. On the first miss it returns an out-of-scope, skipped or filtered-out task instead.
 * Excluded artifacts that are already linked keep their work item id in that task, found through
 * ShouldSyncExistingItems. The creation hooks are virtual, so subclasses can change which task
 * each case yields; by default they build tasks through the object container from the given
 * arguments.
 */
using System;
using BoDi;
using BelroDor.Expressions;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public abstract class LocalTestCaseTaskFactoryBase : ILocalTestCaseTaskFactory
    {
        protected readonly TagServices TagServices;
        protected readonly IObjectContainer Container;

        protected LocalTestCaseTaskFactoryBase(TagServices tagServices, IObjectContainer container, string processMethodLabel)
        {
            TagServices = tagServices;
            Container = container;
            ProcessMethodLabel = processMethodLabel;
        }

        /// <summary>
        /// The label is chosen by the concrete factory, for example "Synchronizing" for pull.
        /// </summary>
        public string ProcessMethodLabel { get; }

        public abstract IBelroDorTask CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext artifactSyncContext);

        public virtual IBelroDorTask CreateLocalRequirementSynchronizationTask(ArtifactSyncContext artifactSyncContext, Action<IBelroDorTask> queuePostSyncTask)
        {
            return null; // by default, we do not support standalone requirements
        }

        /// <summary>
        /// Checks run in this order: tag scope, source file scope, license limit, source file
        /// filter, then local test case filter. For example, an artifact outside both scopes
        /// reports only "tag scope". The method returns true with the task to use, or false with a
        /// null task when every check passes.
        /// </summary>
        protected virtual bool HandleScopeAndFilter(ArtifactSyncContext artifactSyncContext, out IBelroDorTask createdTask)
        {
            var settings = artifactSyncContext.CommandContext.Settings.AsSyncSettings();

            // A scope miss produces an out-of-scope task with no work item id, unlike the later
            // checks.
            if (!LocalTestCaseExpressions.DoesSatisfyCondition(artifactSyncContext.SourceDocument, artifactSyncContext.LocalArtifact, settings.TagScope, null))
            {
                createdTask = OutOfScopeLocalArtifactTask(artifactSyncContext, "tag scope");
                return true;
            }

            if (!LocalTestCaseExpressions.DoesSatisfyCondition(artifactSyncContext.SourceDocument, artifactSyncContext.LocalArtifact, settings.SourceFileScope, null))
            {
                createdTask = OutOfScopeLocalArtifactTask(artifactSyncContext, "source file scope");
                return true;
            }
                
            // Artifacts beyond the license synchronization limit are skipped but keep their linked
            // id, if they have one.
            if (artifactSyncContext.EvaluationOverLimitSkipped)
            {
                ManagedWorkItemIdentifier id = null;
                if (ShouldSyncExistingItems(artifactSyncContext, out var workItemId, out _))
                {
                    id = workItemId;
                }

                createdTask = SkippedLocalArtifactTask(
                    artifactSyncContext,
                    "license synchronization limit",
                    id);

                return true;
            }

            if (!LocalTestCaseExpressions.DoesSatisfyCondition(artifactSyncContext.SourceDocument, artifactSyncContext.LocalArtifact, settings.SourceFileFilter, null))
            {
                ManagedWorkItemIdentifier id = null;
                if (ShouldSyncExistingItems(artifactSyncContext, out var workItemId, out _))
                {
                    id = workItemId;
                }

                createdTask = FilteredOutLocalArtifactTask(
                    artifactSyncContext,
                    "source file filter",
                    id);
                return true;
            }

            // The local test case filter goes through the FilteredLocalArtifactTask hook, which
            // also receives the link's tag prefix. That prefix is null for unlinked artifacts.
            if (!LocalTestCaseExpressions.DoesSatisfyCondition(artifactSyncContext.SourceDocument, artifactSyncContext.LocalArtifact, settings.LocalTestCaseFilter, null))
            {
                ManagedWorkItemIdentifier id = null;
                if (ShouldSyncExistingItems(artifactSyncContext, out var workItemId, out var tagPrefix))
                {
                    id = workItemId;   
                }

                createdTask = FilteredLocalArtifactTask(
                    artifactSyncContext,
                    id,
                    tagPrefix);
                return true;
            }

            createdTask = null;
            return false;
        }

        /// <summary>
        /// By default the tag prefix is ignored, and the result is the same task type as for the
        /// source file filter, with reason "filter".
        /// </summary>
        protected virtual IBelroDorTask FilteredLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string tagPrefix)
        {
            return FilteredOutLocalArtifactTask(artifactSyncContext, "filter", id);
        }

        /// <summary>
        /// Returns true exactly when the artifact has an IdLink. The id and tagPrefix come from
        /// that link and are null otherwise.
        /// </summary>
        protected virtual bool ShouldSyncExistingItems(ArtifactSyncContext artifactSyncContext, out ManagedWorkItemIdentifier id, out string tagPrefix)
        {
            IdLink idLink = artifactSyncContext.LocalArtifact.IdLink;
            tagPrefix = idLink?.LinkPrefix;
            id = idLink?.Id;
            return idLink != null;
        }

        protected virtual IBelroDorTask OutOfScopeLocalArtifactTask(ArtifactSyncContext artifactSyncContext, string reason)
        {
            // Subclasses override these creators to substitute other task types for the same
            // exclusion case.
            return Container.CreateWithResolvedArgs<OutOfScopeLocalArtifactTask>(artifactSyncContext, reason);
        }

        protected virtual IBelroDorTask SkippedLocalArtifactTask(ArtifactSyncContext artifactSyncContext,
            string reason, ManagedWorkItemIdentifier id = null)
        {
            return Container.CreateWithResolvedArgs<SkippedLocalArtifactTask>(artifactSyncContext, id, reason);
        }
        
        protected virtual IBelroDorTask FilteredOutLocalArtifactTask(ArtifactSyncContext artifactSyncContext,
            string reason, ManagedWorkItemIdentifier id = null)
        {
            return Container.CreateWithResolvedArgs<FilteredOutLocalArtifactTask>(artifactSyncContext, id, reason);
        }
    }
}
