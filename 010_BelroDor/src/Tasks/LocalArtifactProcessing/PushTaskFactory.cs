/*
 * Chooses which synchronization task to build for a local test case or requirement. Scope and
 * filter checks run first and may return a skipped or filtered task. After that, an existing
 * linked item leads to an update task, and no existing item leads to a link task. When
 * ShouldLinkToBranch is set, existing items are ignored, so linking is chosen. For requirements,
 * an analyze task is returned to run now, and the update or post-update task goes to the caller's
 * queuePostSyncTask callback.
 */
using System;
using BoDi;
using BelroDor.Configuration;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    public class PushTaskFactory : LocalTestCaseTaskFactoryBase
    {
        BelroDorSettings _settings;

        public PushTaskFactory(IObjectContainer container, TagServices tagServices, BelroDorSettings _settings) : base(tagServices, container, "Synchronizing") {
            this._settings = _settings;
        }

        public override IBelroDorTask CreateLocalTestCaseSynchronizationTask(ArtifactSyncContext artifactSyncContext) {
            if (HandleScopeAndFilter(artifactSyncContext, out IBelroDorTask createdTask))
                return createdTask;

            ManagedWorkItemIdentifier id;
            string tagPrefix;
            // id and tagPrefix identify the existing item that the update task will change.
            if (ShouldSyncExistingItems(artifactSyncContext, out id, out tagPrefix))
                return UpdateLocalArtifactTask(artifactSyncContext, id, tagPrefix);

            // No existing item, or linking to a branch: build a link task with no follow-up
            // callback.
            return LinkLocalArtifactTask(artifactSyncContext, null);
        }

        protected override bool HandleScopeAndFilter(ArtifactSyncContext artifactSyncContext, out IBelroDorTask createdTask)
        {
            if (base.HandleScopeAndFilter(artifactSyncContext, out createdTask))
                return true;

            // With updating of existing test cases turned off, an item that already exists is
            // skipped with the reason 'link-only mode'. Its id is passed on, so
            // SkippedLocalArtifactTask keeps that item in remote scope.
            if (!artifactSyncContext.Settings.Configuration.Synchronization.EnableUpdatingExistingTestCases &&
                ShouldSyncExistingItems(artifactSyncContext, out ManagedWorkItemIdentifier id, out _))
            {
                createdTask = SkippedLocalArtifactTask(artifactSyncContext, "link-only mode", id);
                return true;
            }

            createdTask = null;
            return false;
        }

        protected override bool ShouldSyncExistingItems(ArtifactSyncContext artifactSyncContext, out ManagedWorkItemIdentifier id, out string tagPrefix)
        {
            // This flag forces the no-existing-item path, so both create methods fall through to
            // linking. UpdateLocalArtifactTask sets it before requesting a retry.
            if (artifactSyncContext.ShouldLinkToBranch)
            {
                id = null;
                tagPrefix = null;
                return false;
            }

            return base.ShouldSyncExistingItems(artifactSyncContext, out id, out tagPrefix);
        }

        protected override IBelroDorTask FilteredLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string tagPrefix) {
            // Filtered items use the base behaviour unless they have an id and requirement
            // synchronization is enabled. In that case they get an analyze task instead.
            if (id == null || !artifactSyncContext.Settings.Configuration.Customizations.RequirementSynchronization.Enabled)
                return base.FilteredLocalArtifactTask(artifactSyncContext, id, tagPrefix);

            return AnalyzeLocalArtifactTask(artifactSyncContext, id, tagPrefix);
        }

        private IBelroDorTask UpdateLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string tagPrefix) {
            return Container.CreateWithResolvedArgs<UpdateLocalArtifactTask>(artifactSyncContext, id, tagPrefix);
        }

        private IBelroDorTask PostUpdateLocalRequirementTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string tagPrefix) {
            return Container.CreateWithResolvedArgs<PostUpdateLocalRequirementTask>(artifactSyncContext, id, tagPrefix);
        }

        private IBelroDorTask AnalyzeLocalRequirementTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string tagPrefix) {
            return Container.CreateWithResolvedArgs<AnalyzeLocalRequirementTask>(artifactSyncContext, id, tagPrefix);
        }

        private IBelroDorTask AnalyzeLocalArtifactTask(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, string tagPrefix) {
            return Container.CreateWithResolvedArgs<AnalyzeLocalArtifactTask>(artifactSyncContext, id, tagPrefix);
        }

        public override IBelroDorTask CreateLocalRequirementSynchronizationTask(ArtifactSyncContext artifactSyncContext, Action<IBelroDorTask> queuePostSyncTask)
        {
            if (HandleScopeAndFilter(artifactSyncContext, out IBelroDorTask createdTask))
                return createdTask;

            if (ShouldSyncExistingItems(artifactSyncContext, out ManagedWorkItemIdentifier id, out var tagPrefix))
            {
                // The update is handed to the callback to run later, and the analyze task is
                // returned to run now.
                queuePostSyncTask(UpdateLocalArtifactTask(artifactSyncContext, id, tagPrefix));
                return AnalyzeLocalRequirementTask(artifactSyncContext, id, tagPrefix);
            }
            else
            {
                // The lambda queues a post-update task for whatever requirement id and tag prefix
                // the link task passes to it.
                return LinkLocalArtifactTask(artifactSyncContext, (ManagedWorkItemIdentifier reqId, string reqTagPrefix) =>
                {
                    queuePostSyncTask(PostUpdateLocalRequirementTask(artifactSyncContext, reqId, reqTagPrefix));
                });
            }
        }
    }
}
