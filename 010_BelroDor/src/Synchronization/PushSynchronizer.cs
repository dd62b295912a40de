/*
 * Pushes a local test artifact into a managed work item, either creating and linking a new one
 * (LinkLocalArtifact) or updating an existing one when change detection asks for it
 * (UpdateLocalArtifact). Both paths first store the work item synchronizer on the
 * ArtifactSyncContext, which every later helper reads. They then analyze the artifact, compute a
 * local sync hash, write the work item, run the additional field updaters in a fixed
 * pre-update/update split, save, register links and apply post-save customizations. Edits to the
 * local artifact are queued as named actions on LocalTestCaseContainerUpdateActions rather than
 * applied here. The step helpers near the end are lazy sequence filters driven by formatting
 * settings.
 */
#nullable enable
using Gherkin.Ast;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Integration;
using BelroDor.Integration.AzureDevOps;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.IO;
using BelroDor.Parsing;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Synchronization
{
    public partial class PushSynchronizer : SynchronizerBase
    {
        /// <summary>
        /// Fallback source of automation settings, used when the local artifact does not supply its
        /// own.
        /// </summary>
        private readonly IAutomationSettingsProvider _automationSettingsProvider;
        /// <summary>
        /// Resolves placeholders in linkOnChange target ids against the current artifact.
        /// </summary>
        private readonly IValuePlaceholderResolver _valuePlaceholderResolver;

        public PushSynchronizer(TagServices tagServices, BelroDorSettings settings, IAutomationSettingsProvider _automationSettingsProvider, BelroDorTracer tracer, ActionDetector actionDetector, IManagedWorkItemSynchronizerManager synchronizerManager, ITestCaseFormatter testCaseFormatter, IValuePlaceholderResolver _valuePlaceholderResolver, LocalArtifactAnalyzerProvider localArtifactAnalyzerProvider, ISyncHashCalculator syncHashCalculator, RelationTypes relationTypes, IRemoteTestCaseParser remoteTestCaseParser, IFileSystem fileSystem) : base(settings, tagServices, synchronizerManager, tracer, actionDetector, testCaseFormatter, localArtifactAnalyzerProvider, syncHashCalculator, remoteTestCaseParser, relationTypes, fileSystem)
        {
            // The parameters share the field names, so `this.` is what selects the fields; without
            // it each parameter would be assigned to itself and the fields would stay null.
            this._automationSettingsProvider = _automationSettingsProvider;
            this._valuePlaceholderResolver = _valuePlaceholderResolver;
        }

        /// <summary>
        /// Specified links from the local analysis are registered first, then links inherited for
        /// the same source work item.
        /// </summary>
        public void RegisterLinks(ArtifactSyncContext artifactSyncContext, LinkData[] linkData, WorkItemIdentifier sourceIdentifier)
        {
            // Links need a saved work item id, so callers run this only after saving;
            // LinkLocalArtifact passes the id returned by the save.
            if (sourceIdentifier.IsNew)
            {
                throw new ArgumentException("The source identifier must be an existing work item identifier.", nameof(sourceIdentifier));
            }

            RegisterSpecifiedLinks(artifactSyncContext, linkData, sourceIdentifier);
            RegisterInheritedLinks(artifactSyncContext, sourceIdentifier);
        }

        public ManagedWorkItemIdentifier LinkLocalArtifact(ArtifactSyncContext artifactSyncContext, string tagPrefix)
        {
            // Stored on the context because UpdateAdditionalFields, SaveManagedWorkItem and
            // OnManagedWorkItemSaved all read the synchronizer from there rather than taking it as
            // a parameter.
            var workItemSynchronizer = SynchronizerManager.Create(GetWorkItemType(artifactSyncContext), GetDefaultRelationType(artifactSyncContext));
            artifactSyncContext.Synchronizer = workItemSynchronizer;

            // The update path passes true here; linkData receives the links to register once the
            // new work item has an id.
            var artifactSyncData = AnalyzeLocalArtifact(artifactSyncContext, artifactSyncContext.Identifier, out var linkData, false);

            var scenarioId = CalculateLocalSyncHash(artifactSyncContext);

            // No previous sync info exists for a new work item, so the last-sync argument is null;
            // scenarioId is the local sync hash that is written with it.
            UpdateWorkItem(artifactSyncContext, workItemSynchronizer, scenarioId, artifactSyncData, null);
            // With preUpdateExecuted false, this call also runs the pre-update group and, because
            // changedWithoutFlags is true, adds any linkOnChange links.
            UpdateAdditionalFields(artifactSyncContext, true, false);

            // The save must come before RegisterLinks, which rejects an identifier that is still
            // new.
            var workItemId = SaveManagedWorkItem(artifactSyncContext);
            RegisterLinks(artifactSyncContext, linkData, workItemId);
            OnManagedWorkItemSaved(artifactSyncContext);

            // The link tag is only queued; it records the new work item id under the given tag
            // prefix.
            artifactSyncContext.LocalTestCaseContainerUpdateActions.Add(
                ($"Add {artifactSyncContext.TargetTerm} link tag", u => u.SetArtifactLink(artifactSyncContext.LocalArtifact, new IdLink(workItemId, tagPrefix))));
            return workItemId;
        }

        /// <summary>
        /// Merges configured links into the artifact's existing links, skipping blank targets and
        /// duplicates, and calls SetLinks only when at least one link was added.
        /// </summary>
        private void CreateOnChangeLinks(List<CustomizationsConfiguration.LinkOnChangeLinkConfiguration> links, ManagedWorkItemSynchronizer testCaseSynchronizer, ArtifactSyncContext artifactSyncContext)
        {
            var linkList = artifactSyncContext.LocalArtifactSyncData.Links.ToList();
            bool hasChanges = false;

            foreach (var linkConfig in links)
            {
                // The `as string` cast gives null for a non-string result, which the blank check
                // below then skips.
                string targetId = _valuePlaceholderResolver.ResolveTestCasePlaceholders(artifactSyncContext, linkConfig.TargetId) as string;

                if (string.IsNullOrWhiteSpace(targetId))
                {
                    continue;
                }

                // Example: template "item-{id}" with resolved id "42" gives "item-42"; without a
                // template the resolved id is used as is.
                string fullTargetId = !string.IsNullOrWhiteSpace(linkConfig.LinkTemplate)
                    ? linkConfig.LinkTemplate.Replace("{id}", targetId)
                    : targetId;

                var newLink = new LinkData(
                    GenericWorkItemIdentifier.CreateExisting(fullTargetId),
                    linkConfig.Relationship,
                    false,
                    linkConfig.TargetType
                )
                {
                    Comment = "Added by BelroDor linkOnChange customization"
                };

                // Duplicates are tested against the growing list, so two configs that resolve to
                // the same link add it once.
                if (!linkList.Any(l => ManagedWorkItemSynchronizer.LinkEqual(l, newLink, RelationTypes)))
                {
                    linkList.Add(newLink);
                    hasChanges = true;
                }
            }

            if (hasChanges)
            {
                // The full merged list is passed, not just the new links.
                testCaseSynchronizer.SetLinks(linkList.ToArray());
            }
        }

        /// <summary>
        /// Updates the managed work item if needed.
        /// </summary>
        /// <param name="artifactSyncContext">The artifact synchronization context.</param>
        /// <param name="id">The id of the managed work item.</param>
        /// <param name="onBeforeSaveHandlers">Optional handlers to call before saving the Work Item.</param>
        /// <returns><c>true</c> if the local artifact updated the managed work item.</returns>
        public bool UpdateLocalArtifact(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, List<Action<ArtifactSyncContext>>? onBeforeSaveHandlers = null)
        {
            LinkData[]? linkData = null;
            // linkData is the caller's variable bound to the out parameter, so links assigned
            // before a later failure are still registered in the finally block.
            try
            {
                return UpdateLocalArtifactInternal(artifactSyncContext, id, out linkData, onBeforeSaveHandlers);
            }
            catch (RetryLocalArtifactSynchronizationException)
            {
                // Clearing it on a retry request means no links are registered for an attempt that
                // will be repeated.
                linkData = null;
                throw;
            }
            finally
            {
                // Null when the failure happened before analysis produced the links; on an
                // up-to-date result the links are still registered.
                if (linkData is not null)
                {
                    RegisterLinks(artifactSyncContext, linkData, id);
                }
            }
        }

        /// <summary>
        /// Returns false when the work item is up to date or nothing changed without forcing, and
        /// true after a save.
        /// </summary>
        private bool UpdateLocalArtifactInternal(ArtifactSyncContext artifactSyncContext, ManagedWorkItemIdentifier id, out LinkData[] specifiedLinks, List<Action<ArtifactSyncContext>>? onBeforeSaveHandlers = null)
        {
            var workItemSynchronizer = OpenWorkItemSynchronizer(id, artifactSyncContext);
            artifactSyncContext.Synchronizer = workItemSynchronizer;

            var artifactSyncData = AnalyzeLocalArtifact(artifactSyncContext, id, out specifiedLinks, true);

            var localSyncHash = CalculateLocalSyncHash(artifactSyncContext);

            // Remote data, its hash and the last change info read from the work item give
            // DetectPushAction three sides to compare against the local hash.
            var remoteArtifactSyncData = GetRemoteArtifactSyncData(artifactSyncContext, workItemSynchronizer);
            var remoteSyncHash = SyncHashCalculator.CalculateForRemote(remoteArtifactSyncData, null);
            var lastSyncHash = workItemSynchronizer.GetLastChangeInfo(artifactSyncContext.SourceDocument.KeywordParser);

            if (!ActionDetector.DetectPushAction(
                    artifactSyncData,
                    localSyncHash,
                    remoteArtifactSyncData,
                    remoteSyncHash,
                    lastSyncHash,
                    artifactSyncContext))
            {
                Tracer.LogVerbose($"{artifactSyncContext.TargetTerm.Capital} is detected to be up-to-date.");
                return false;
            }

            UpdateWorkItem(artifactSyncContext, workItemSynchronizer, localSyncHash, artifactSyncData, lastSyncHash);
            // Runs before the IsDirty check, so changes made by always-only updaters and the
            // remote scope hook count as changes.
            PreUpdateAdditionalFields(artifactSyncContext);

            if (!workItemSynchronizer.IsDirty)
            {
                // Levels are checked highest first: PushMinimal or above forces a save, while
                // SyntheticUpdate continues without marking the item dirty so only the on-update
                // changes are applied.
                if (Settings.ForceSynchronizationLevel >= ForceSynchronizationLevels.PushMinimal)
                {
                    Tracer.LogVerbose($"Forced saving {artifactSyncContext.TargetTerm}, even though it is reported unchanged");
                    workItemSynchronizer.IsDirty = true;
                }
                else if (Settings.ForceSynchronizationLevel >= ForceSynchronizationLevels.SyntheticUpdate)
                {
                    Tracer.LogVerbose($"Forced performing on-update only changes, even though it is reported unchanged");
                }
                else
                {
                    // nothing to do
                    return false;
                }
            }

            // linkOnChange links are added only when the hash differs apart from flags, so a
            // flags-only change does not create them.
            bool changedWithoutFlags = !localSyncHash.EqualsWithoutFlags(lastSyncHash?.SourceHash);
            // preUpdateExecuted is true because PreUpdateAdditionalFields already ran above, which
            // keeps the pre-update group from running twice.
            UpdateAdditionalFields(artifactSyncContext, changedWithoutFlags, true);
            // Handlers run after all field updates and just before the save, so they see the final
            // field state.
            onBeforeSaveHandlers?.ForEach(h => h(artifactSyncContext));

            SaveManagedWorkItem(artifactSyncContext);
            OnManagedWorkItemSaved(artifactSyncContext);
            return true;
        }

        /// <summary>
        /// Combines the artifact content hash, the field-updates hash, the flags hash and the
        /// configuration key into one value.
        /// </summary>
        private ScenarioSyncHash CalculateLocalSyncHash(ArtifactSyncContext artifactSyncContext)
        {
            var fieldUpdatesHash = SyncHashCalculator.CalculateFieldUpdatesHash(artifactSyncContext, null);
            var flagsHash = SyncHashCalculator.CalculateFlagsHash(artifactSyncContext.LocalArtifactSyncData, null);
            return new(CalculateLocalArtifactHash(artifactSyncContext.LocalArtifactSyncData), fieldUpdatesHash, flagsHash, Settings.Configuration.ConfigurationKey);
        }

        /// <summary>
        /// The artifact's own provider wins; the injected provider is used when the artifact is not
        /// a provider or returns null.
        /// </summary>
        private AutomationSettings? GetAutomationSettings(ArtifactSyncContext artifactSyncContext)
        {
            return (artifactSyncContext.LocalArtifact as IAutomationSettingsProvider)?.GetAutomationSettings(Settings, artifactSyncContext)
                ?? _automationSettingsProvider.GetAutomationSettings(Settings, artifactSyncContext);
        }

        /// <summary>
        /// Queues a label update for each structured link tag whose prefix is configured and whose
        /// label differs from the work item's current title.
        /// </summary>
        private void UpdateTitlesInLinkTags(ArtifactSyncContext artifactSyncContext, ArtifactSyncData localArtifactSyncData)
        {
            if (!Settings.Configuration.Customizations.SynchronizeLinkedResourceTitles.Enabled)
            {
                return;
            }

            string[] linkTagPrefixes = Settings.Configuration.Customizations.SynchronizeLinkedResourceTitles.LinkTagPrefixes;

            var integrationServices = artifactSyncContext.CommandContext.GetIntegrationServices();

            foreach (var linkData in localArtifactSyncData.Links.Where(l => l.SourceTag is not null))
            {
                // Tags without a resource id or a prefix, or with an unlisted prefix, are left
                // unchanged.
                if (linkData.SourceTag is ILocalArtifactStructuredTag structuredSourceTag &&
                    structuredSourceTag.ResourceId is not null &&
                    structuredSourceTag.Prefix is not null &&
                    linkTagPrefixes.Contains(structuredSourceTag.Prefix))
                {
                    var workItemIdentifier = linkData.WorkItemIdentifier;
                    var title = GetWorkItemTitle(integrationServices, workItemIdentifier, artifactSyncContext.CommandContext);

                    // A title that could not be fetched is null; then nothing is queued and the
                    // existing label is kept.
                    if (title != null && (structuredSourceTag.ResourceLabel == null || !ResourceLabelComparer.Instance.Equals(structuredSourceTag.ResourceLabel, title)))
                    {
                        // The old link is matched using the original source tag and replaced by
                        // one carrying the fetched title.
                        artifactSyncContext.LocalTestCaseContainerUpdateActions.Add(("Update linked Work Item title", updater => updater.UpdateResourceLink(artifactSyncContext.LocalArtifact, new ResourceLink(structuredSourceTag.ResourceId, "__workItem", null, null, linkData.SourceTag), new ResourceLink(structuredSourceTag.ResourceId, "__workItem", null, title, null))));
                    }
                }
            }
        }

        /// <summary>
        /// Titles are cached per command context by identifier; a failed fetch is not cached, so it
        /// is tried again the next time.
        /// </summary>
        private string? GetWorkItemTitle(IIntegrationServices integrationServices, WorkItemIdentifier workItemIdentifier, ICommandContext commandContext)
        {
            var commandContextEx = commandContext.AsCommandContext();
            if (commandContextEx.WorkItemTitleCache.TryGetValue(workItemIdentifier, out string? title))
            {
                return title;
            }

            try
            {
                commandContext.Tracer.LogVerbose($"Retrieving Work Item title for #{workItemIdentifier}...");
                title = integrationServices.GetWorkItem(workItemIdentifier).Title;
                commandContextEx.WorkItemTitleCache[workItemIdentifier] = title;
                return title;
            }
            catch (Exception ex)
            {
                commandContext.Tracer.LogVerbose($"Unable to get Work Item title of #{workItemIdentifier}. Ignored.", ex);
                return null;
            }
        }

        /// <summary>
        /// Example: with parameters "user" and "pwd" and steps that use only "user",
        /// UnusedParameters returns true with both definitions; Never and any unmatched option
        /// return false with null definitions.
        /// </summary>
        private bool ShouldShowParameterListStep(List<TestStepData> testSteps, ArtifactSyncData localArtifactSyncData, out TestCaseParameterDefinition[] parameterDefinitions)
        {
            parameterDefinitions = null;

            ShowParameterListStepOption option = Settings.Configuration.Synchronization.Format.ShowParameterListStep;
            switch (option)
            {
                case ShowParameterListStepOption.Always:
                    // Always may return an empty array; AddParameterListStep checks for that
                    // before inserting.
                    parameterDefinitions = localArtifactSyncData.ParameterDefinitions.ToArray();
                    return true;

                case ShowParameterListStepOption.UnusedParameters:
                    {
                        // Both the action and the expected-result part of each step count as uses.
                        var usedParameterNames = testSteps
                            .SelectMany(step => new[] { step.ActionStep, step.ExpectedResultStep })
                            .SelectMany(testStepSourceData => testStepSourceData.GetParameterNames())
                            .Distinct()
                            .ToArray();

                        parameterDefinitions = localArtifactSyncData.ParameterDefinitions.ToArray();
                        return parameterDefinitions.Any(pd => !usedParameterNames.Contains(pd.ParameterName));
                    }

                case ShowParameterListStepOption.Never:
                    return false;
            }

            return false;
        }

        private void AddParameterListStep(List<TestStepData> testSteps, ArtifactSyncData localArtifactSyncData)
        {
            if (ShouldShowParameterListStep(testSteps, localArtifactSyncData, out TestCaseParameterDefinition[]? parameterDefinitions) && parameterDefinitions.Any())
            {
                // Index 0 makes the parameter list the first test step.
                testSteps.Insert(0, TestCaseFormatter.FormatParameterListStep(parameterDefinitions));
            }
        }

        /// <summary>
        /// The pre-update group consists of the always-only field updaters followed by the remote
        /// scope hook.
        /// </summary>
        private void PreUpdateAdditionalFields(ArtifactSyncContext artifactSyncContext)
        {
            ManagedWorkItemSynchronizer synchronizer = artifactSyncContext.Synchronizer;

            BelroDor.Integration.FieldUpdaters.FieldUpdater.UpdateCustomFields(artifactSyncContext, synchronizer, artifactSyncContext.FieldUpdaters, FieldUpdateEventFilter.AlwaysOnly);
            PerformAdditionalPreUpdateTasks(artifactSyncContext);
        }

        private void PerformAdditionalPreUpdateTasks(ArtifactSyncContext artifactSyncContext)
        {
            // This is a no-op when no remote scope is set.
            artifactSyncContext.CommandContext.AsCommandContext().RemoteScopeManager
                .RemoteScope?
                .OnUpdateAdditionalFields(artifactSyncContext.Synchronizer);
        }

        /// <summary>
        /// When the pre-update has not run, this uses ExceptAlwaysOnly and runs the pre-update
        /// field updaters and tasks itself, so that each group runs exactly once.
        /// </summary>
        private void UpdateAdditionalFields(ArtifactSyncContext artifactSyncContext, bool changedWithoutFlags = true, bool preUpdateExecuted = false)
        {
            ManagedWorkItemSynchronizer synchronizer = artifactSyncContext.Synchronizer;

            // On the link path the ExceptAlwaysOnly updaters run before the pre-update group, the
            // reverse of the order on the update path.
            BelroDor.Integration.FieldUpdaters.FieldUpdater.UpdateCustomFields(artifactSyncContext, synchronizer, artifactSyncContext.FieldUpdaters, preUpdateExecuted ? FieldUpdateEventFilter.ExceptPreUpdate : FieldUpdateEventFilter.ExceptAlwaysOnly);

            if (!preUpdateExecuted)
            {
                PreUpdateAdditionalFields(artifactSyncContext);
            }

            // A null LinksOnChange means the customization is not configured.
            if (artifactSyncContext.LinksOnChange is not null && changedWithoutFlags)
            {
                CreateOnChangeLinks(artifactSyncContext.LinksOnChange, synchronizer, artifactSyncContext);
            }
        }

        private ManagedWorkItemIdentifier SaveManagedWorkItem(ArtifactSyncContext artifactSyncContext)
        {
            try
            {
                var managedWorkItemSynchronizer = artifactSyncContext.Synchronizer;
                managedWorkItemSynchronizer.Save();
                return managedWorkItemSynchronizer.Id;
            }
            catch (ManagedWorkItemAlreadyUpdatedOnServerException)
            {
                // Rethrown unwrapped so callers can still tell a concurrent server update apart
                // from other save failures.
                throw;
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                // If the item is still new after a failed save, the failure was a create, so the
                // message names the local artifact instead of an id.
                string message = artifactSyncContext.Synchronizer.IsNew
                    ? $"Unable to create {artifactSyncContext.TargetTerm} for local artifact '{artifactSyncContext.LocalArtifact.Name}'."
                    : $"Unable to save {artifactSyncContext.TargetTerm} #{artifactSyncContext.Identifier}.";

                throw new BelroDorException(ErrorCode.WorkItemSaveFailure, message, ex);
            }
        }

        private void OnManagedWorkItemSaved(ArtifactSyncContext artifactSyncContext)
        {
            // When enabled and the configured condition matches, the state is reset in a second
            // save with its own comment.
            if (Settings.Configuration.Customizations.ResetTestCaseState.Enabled &&
                LocalTestCaseExpressions.DoesSatisfyCondition(artifactSyncContext.SourceDocument, artifactSyncContext.LocalArtifact, Settings.ResetStateCondition))
            {
                // The null-forgiving operator assumes State is set whenever the customization is
                // enabled.
                var state = Settings.Configuration.Customizations.ResetTestCaseState.State!;
                Tracer.LogVerbose($"Resetting {artifactSyncContext.TargetTerm} state to '{state}'");
                artifactSyncContext.Synchronizer.SetCustomFieldValue("System.State", state);
                artifactSyncContext.Synchronizer.Save("Updated by BelroDor 'Reset Test Case state customization'");
            }
        }

        /// <summary>
        /// Lazy: the formatter fills the placeholders into the items in place, and only as the
        /// sequence is enumerated; when neither value is configured the items pass through
        /// untouched.
        /// </summary>
        private IEnumerable<TestStepData> UseEmptyExpectedResult(IEnumerable<TestStepData> source)
        {
            bool hasEmptyExpectedResultValue = !string.IsNullOrWhiteSpace(Settings.Configuration.Synchronization.Format.EmptyExpectedResultValue);
            bool hasEmptyActionValue = !string.IsNullOrWhiteSpace(Settings.Configuration.Synchronization.Format.EmptyActionValue);

            if (!hasEmptyExpectedResultValue && !hasEmptyActionValue)
            {
                foreach (var item in source)
                {
                    yield return item;
                }

                yield break;
            }

            foreach (var item in source)
            {
                if (!item.IsExpectedResultSpecified && hasEmptyExpectedResultValue)
                {
                    TestCaseFormatter.SetEmptyExpectedResult(item, Settings.Configuration.Synchronization.Format.EmptyExpectedResultValue);
                }

                if (!item.IsActionSpecified && hasEmptyActionValue)
                {
                    TestCaseFormatter.SetEmptyAction(item, Settings.Configuration.Synchronization.Format.EmptyActionValue);
                }

                yield return item;
            }
        }

        /// <summary>
        /// Each step is held back one iteration so that a following expected-result-only step can
        /// be merged into it, for example an action-only "When X" followed by "Then Y" becomes one
        /// step; the held step is yielded after the loop.
        /// </summary>
        private IEnumerable<TestStepData> MergeStepDataToExpected(IEnumerable<TestStepData> source)
        {
            if (!Settings.UseExpectedResultForThenSteps)
            {
                foreach (var item in source)
                {
                    yield return item;
                }

                yield break;
            }

            TestStepData? lastTestStep = null;
            foreach (var item in source)
            {
                // A step merges only when it has an expected result but no action and the held
                // step has no expected result yet; otherwise the held step is emitted and this one
                // is held instead.
                if (item.IsExpectedResultSpecified && !item.IsActionSpecified && lastTestStep is not null && !lastTestStep.IsExpectedResultSpecified)
                {
                    lastTestStep.CopyExpectedResultFrom(item);
                    continue;
                }

                if (lastTestStep is not null)
                {
                    yield return lastTestStep;
                }

                lastTestStep = item;
            }

            if (lastTestStep is not null)
            {
                yield return lastTestStep;
            }
        }

        private TestStepData FormatStep(TestCaseStepSyncData step) => TestCaseFormatter.FormatStep(step);
    }
}
