/*
 * Wraps a work item's identifier, type, fields and relations. Every field read and write goes
 * through a FieldTracker, and relations go through a CollectionTracker, so changes can be
 * detected. Typed properties map onto fixed field ids, including the internal "__" fields that
 * hold test steps and parameters. UpdateTo swaps in another item's identifier and trackers while
 * carrying over the earlier source hash.
 */
using System;
using System.Collections.Generic;
using BelroDor.Analyzing;
using BelroDor.Synchronization;

namespace BelroDor.Integration.TestCaseManagement
{
    public class ManagedWorkItem
    {

        public ManagedWorkItem(ManagedWorkItemIdentifier identifier, ManagedWorkItemType type, IDictionary<string, object> fields, ParsedWorkItemRelation[] relations)
        {
            Identifier = identifier;
            Type = type;
            FieldTracker = new FieldTracker(fields);
            RelationTracker = new CollectionTracker<ParsedWorkItemRelation>(relations);
        }

        public ManagedWorkItemIdentifier Identifier { get; internal set; }
        public ManagedWorkItemType Type { get; }

        public FieldTracker FieldTracker { get; protected set; }
        public CollectionTracker<ParsedWorkItemRelation> RelationTracker { get; protected set; }

        public bool IsNew => this.Identifier.IsNew;

        /// <summary>
        /// Returns the tracker's live list, so edits made through Relations show up in
        /// RelationTracker's diff and IsDirty.
        /// </summary>
        public List<ParsedWorkItemRelation> Relations => this.RelationTracker.Items;

        #region set/get props

        public string Title
        {
            get => FieldTracker.GetOrDefault<string>(FieldIdentifiers.Title);
            set => FieldTracker.Set(FieldIdentifiers.Title, value);
        }

        public string Tags
        {
            // An unset tag field reads as an empty string rather than null.
            get => FieldTracker.GetOrDefault<string>(FieldIdentifiers.Tags, "");
            set => FieldTracker.Set(FieldIdentifiers.Tags, value);
        }

        public string ProjectKey
        {
            get => FieldTracker.Get<string>(FieldIdentifiers.TeamProject);
            set => FieldTracker.Set(FieldIdentifiers.TeamProject, value);
        }

        public TestStepData[] TestCaseSteps
        {
            get => FieldTracker.GetOrDefault(FieldIdentifiers.BelroDorTestCaseSteps, (TestStepData[]) null);
            set => FieldTracker.Set(FieldIdentifiers.BelroDorTestCaseSteps, value);
        }

        public TestCaseDataRow[] TestCaseParameters
        {
            get => FieldTracker.GetOrDefault(FieldIdentifiers.BelroDorTestCaseParameters, (TestCaseDataRow[]) null);
            set => FieldTracker.Set(FieldIdentifiers.BelroDorTestCaseParameters, value);
        }

        #endregion set/get props

        public virtual void UpdateTo(ManagedWorkItem workItem)
        {
            // This must be read before the trackers are swapped below, because afterwards
            // FieldTracker belongs to workItem and the old hash is gone.
            var originalSourceHash = FieldTracker.GetOrDefault<ScenarioSyncHash>(FieldIdentifiers.BelroDorTestCaseSourceHash);

            this.Identifier = workItem.Identifier;
            this.FieldTracker = workItem.FieldTracker;
            this.RelationTracker = workItem.RelationTracker;

            // The old hash is written back only when one existed and the adopted tracker does not
            // report the hash field as changed.
            if (originalSourceHash != null)
            {
                //do not reset hash information if set by user
                if (!FieldTracker.HasChanged(FieldIdentifiers.BelroDorTestCaseSourceHash))
                {
                    this.FieldTracker.Set<ScenarioSyncHash>(FieldIdentifiers.BelroDorTestCaseSourceHash, originalSourceHash);
                }
            }
        }

        public T GetCustomFieldValue<T>(string fieldIdentifier, T defaultValue = default)
        {
            return this.FieldTracker.GetOrDefault<T>(fieldIdentifier, defaultValue);
        }

        public void SetCustomFieldValue<T>(string fieldIdentifier, T value)
        {
            this.FieldTracker.Set<T>(fieldIdentifier, value);
        }

        public bool HasCustomValueSet(string fieldIdentifier)
        {
            return FieldTracker.HasChanged(fieldIdentifier);
        }

        /// <summary>
        /// Returns true only when the setter ran. object.Equals handles nulls and compares strings
        /// by value, but arrays such as TestCaseSteps compare by reference, so a new array with the
        /// same steps counts as a change. Example: setting Title "A" to "A" returns false.
        /// </summary>
        public bool SetFieldWithDirtyCheck<T>(Func<ManagedWorkItem, T> fieldGetter, Action<ManagedWorkItem, T> fieldSetter, T value)
        {
            var currentValue = fieldGetter(this);

            if (Equals(currentValue, value))
            {
                return false;
            }

            fieldSetter(this, value);
            return true;
        }
    }
}
