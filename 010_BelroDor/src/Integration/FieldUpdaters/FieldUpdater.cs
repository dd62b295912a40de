/*
 * Base for updaters that pick one value for a single field from an ordered list of conditional
 * value updaters and hand it to a subclass to write. For each entry, Match checks the update
 * state, the filter and the condition, then builds the value and resolves test-case placeholders.
 * The first entry that matches wins. UpdateField writes through PerformUpdate, while
 * GetUpdatedValueForHash and GetRemovedTags reuse the same matching with the Undefined state. The
 * static helpers derive the test case state from the synchronizer and dispatch to
 * CustomFieldUpdater or AdditionalStepsUpdater instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Expressions;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Integration.FieldUpdaters
{
    public abstract class FieldUpdater : IFieldUpdater
    {
        private readonly IValuePlaceholderResolver _placeholderResolver;

        public string SpecifiedFieldName { get; }

        /// <summary>
        /// FieldId is the name exactly as specified; no lookup from name to id happens here.
        /// </summary>
        public string FieldId => this.SpecifiedFieldName;

        public IFieldValueUpdater[] ValueUpdaters { get; }

        public bool RemoveMatchingTags { get; }

        protected FieldUpdater(string specifiedFieldName, IFieldValueUpdater[] valueUpdaters, IValuePlaceholderResolver placeholderResolver, bool removeMatchingTags)
        {
            // An updater with no value updaters could never produce a value, so construction is
            // rejected; the field name is checked only after this.
            if (valueUpdaters == null || valueUpdaters.Length == 0)
            {
                throw new ArgumentException("Value cannot be an empty collection.", nameof(valueUpdaters));
            }

            this._placeholderResolver = placeholderResolver;
            this.SpecifiedFieldName = specifiedFieldName ?? throw new ArgumentNullException(nameof(specifiedFieldName));
            this.ValueUpdaters = valueUpdaters;
            this.RemoveMatchingTags = removeMatchingTags;
        }

        private bool Match(IFieldValueUpdater valueUpdater, IArtifactSyncContext artifactSyncContext, TestCaseUpdateState updateState,
            out object value, out string[] matchedTags, bool trace = false, FieldUpdateEventFilter filter = FieldUpdateEventFilter.All)
        {
            // Each call wraps the sync context in a fresh expression input.
            var match = valueUpdater.Match(new LocalTestCaseExpressionInput(artifactSyncContext), updateState, filter);

            if (match.Succeeded)
            {
                var val = valueUpdater.GetValue(match, this._placeholderResolver);

                // The value from the updater, with captures and loaders already applied, then has
                // test-case placeholders resolved against the sync context.
                value = this._placeholderResolver.ResolveTestCasePlaceholders(artifactSyncContext, val);
                matchedTags = match.MatchedTags;

                if (trace)
                {
                    artifactSyncContext.CommandContext.Tracer.LogDiag("FieldUpdates", $"  '{valueUpdater}' match and updates to '{value}'. Matched tags: {string.Join(",", match.MatchedTags)}; Captures: {string.Join(",", match.Captures)}");
                }

                return true;
            }

            if (trace)
            {
                artifactSyncContext.CommandContext.Tracer.LogDiag("FieldUpdates", $"  '{valueUpdater}' does not match because of {match.Because}");
            }

            value = null;
            matchedTags = null;
            return false;
        }

        public void UpdateField(IArtifactSyncContext artifactSyncContext, ICustomFieldValueSynchronizer synchronizer, TestCaseUpdateState testCaseUpdateState, FieldUpdateEventFilter filter = FieldUpdateEventFilter.All)
        {
            var tracer = artifactSyncContext.CommandContext.Tracer;
            tracer.LogDiag("FieldUpdates", $"Considering field '{this.FieldId}' when local test case is {testCaseUpdateState} (filter: {filter})...");

            // Order matters: the first matching value updater writes the field, and later ones are
            // not tried even if they would also match.
            foreach (var valueUpdater in this.ValueUpdaters)
            {
                if (this.Match(valueUpdater, artifactSyncContext, testCaseUpdateState, out var value, out var matchedTags, trace: true, filter: filter))
                {
                    this.PerformUpdate(artifactSyncContext, synchronizer, value, valueUpdater);
                    return;
                }
            }

            tracer.LogDiag("FieldUpdates", $"  None of the value updaters match => field not updated");
        }

        public bool GetUpdatedValueForHash(IArtifactSyncContext artifactSyncContext, out object value)
        {
            foreach (var valueUpdater in this.ValueUpdaters)
            {
                // With the Undefined state and the All filter, only AlwaysSync value updaters can
                // pass the state check, so the hash reflects just the always-synced values.
                if (this.Match(valueUpdater, artifactSyncContext, TestCaseUpdateState.Undefined, out value, out _))
                {
                    return true;
                }
            }

            value = null;
            return false;
        }

        public string[] GetRemovedTags(IArtifactSyncContext artifactSyncContext)
        {
            // Null means there are no tags to remove, either because removal is off or, below,
            // because nothing matched.
            if (!this.RemoveMatchingTags)
            {
                return null;
            }

            foreach (var valueUpdater in this.ValueUpdaters)
            {
                // As on the hash path, only AlwaysSync entries can match here; the first match's
                // tags are returned and may be empty.
                if (this.Match(valueUpdater, artifactSyncContext, TestCaseUpdateState.Undefined, out _, out var matchedTags))
                {
                    return matchedTags;
                }
            }

            return null;
        }

        public static void UpdateCustomFields(IArtifactSyncContext artifactSyncContext, ICustomFieldValueSynchronizer testCaseSynchronizer, IEnumerable<IFieldUpdater> fieldUpdaters, FieldUpdateEventFilter filter = FieldUpdateEventFilter.All)
        {
            // IsNew is checked first, so a new synchronizer that is also dirty counts as Created.
            // The state is taken once before the loop, so changes made by earlier fields do not
            // move later fields from Unchanged to Updated.
            var testCaseUpdateState = testCaseSynchronizer.IsNew ? TestCaseUpdateState.Created : testCaseSynchronizer.IsDirty ? TestCaseUpdateState.Updated : TestCaseUpdateState.Unchanged;

            // Only CustomFieldUpdater instances are handled here; step updaters go through
            // UpdateSteps.
            foreach (var fieldUpdater in fieldUpdaters.OfType<CustomFieldUpdater>())
            {
                fieldUpdater.UpdateField(artifactSyncContext, testCaseSynchronizer, testCaseUpdateState, filter);
            }
        }

        public static void UpdateSteps(IArtifactSyncContext artifactSyncContext, ICustomFieldValueSynchronizer testCaseSynchronizer, IEnumerable<IFieldUpdater> fieldUpdaters)
        {
            var testCaseUpdateState = testCaseSynchronizer.IsNew ? TestCaseUpdateState.Created : testCaseSynchronizer.IsDirty ? TestCaseUpdateState.Updated : TestCaseUpdateState.Unchanged;

            foreach (var fieldUpdater in fieldUpdaters.OfType<AdditionalStepsUpdater>())
            {
                fieldUpdater.UpdateField(artifactSyncContext, testCaseSynchronizer, testCaseUpdateState, FieldUpdateEventFilter.All);
            }
        }

        /// <summary>
        /// Called only after a match, with the placeholder-resolved value and the value updater
        /// that produced it.
        /// </summary>
        protected abstract void PerformUpdate(IArtifactSyncContext artifactSyncContext, ICustomFieldValueSynchronizer synchronizer, object value, IFieldValueUpdater valueUpdater);
    }
}
