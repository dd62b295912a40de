/*
 * Wraps an Azure DevOps work item and exposes its test-case fields as typed properties that read
 * and write the inherited FieldTracker by field reference name. Test steps and the parameter data
 * table are built lazily from loader callbacks passed to the constructor, so nothing is loaded
 * until TestBase or LocalDataSource is first read. SetFieldWithDirtyCheck lets a synchronizer
 * change a field only when the value differs. UpdateTo carries the lazy loaders over from a
 * refreshed item.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoManagedWorkItem : ManagedWorkItem
    {
        /// <summary>
        /// Set in the constructor and replaced by UpdateTo; the Lazy wrapper runs its loader
        /// callback at most once per accessor instance.
        /// </summary>
        private Lazy<ITestBase> _testBaseAccessor;
        private Lazy<DataTable> _localDataSourceAccessor;

        public ITestBase TestBase => _testBaseAccessor.Value;

        /// <summary>
        /// Reads the revision stored under the tracker key "__adoRev" and gives null when that key
        /// is absent.
        /// </summary>
        public int? Revision => FieldTracker.GetOrDefault<int?>("__adoRev", null);

        public string State
        {
            get => FieldTracker.GetOrDefault<string>("System.State");
            set => FieldTracker.Set("System.State", value);
        }

        public string Parameters
        {
            get => FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Parameters", "");
            set => FieldTracker.Set("Microsoft.VSTS.TCM.Parameters", value);
        }

        public DataTable LocalDataSource => _localDataSourceAccessor.Value;

        public string AutomatedTestName
        {
            get => FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestName");
            set => FieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestName", value);
        }

        public string AutomatedTestStorage
        {
            get => FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestStorage");
            set => FieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestStorage", value);
        }

        public string AutomatedTestType
        {
            get => FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestType");
            set => FieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestType", value);
        }

        public string AutomatedTestId
        {
            get => FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestId");
            set => FieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestId", value);
        }

        public string AutomationStatus
        {
            get => FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomationStatus", "");
            set => FieldTracker.Set("Microsoft.VSTS.TCM.AutomationStatus", value);
        }

        public bool IsAutomated
        {
            // Uses a case-sensitive ordinal match, and AutomationStatus falls back to an empty
            // string, so an unset status gives false instead of throwing.
            get => AutomationStatus.Equals("Automated");
        }

        public AutomationSettings GetAutomationSettings()
        {
            return new AutomationSettings(AutomatedTestStorage, AutomatedTestName, AutomatedTestType);
        }

        public AdoManagedWorkItem(ManagedWorkItemIdentifier identifier, ManagedWorkItemType type, IDictionary<string, object> fields, ParsedWorkItemRelation[] relations, Action<ManagedWorkItem, DataSet> loadTestCaseParameters = null, Action<ManagedWorkItem, ITestBase> loadStepsToAdoStepsBase = null)
            : base(identifier, type, fields, relations)
        {
            _testBaseAccessor = new Lazy<ITestBase>(() =>
            {
                var testBase = new TestBaseHelper().Create();
                loadStepsToAdoStepsBase?.Invoke(this, testBase);
                return testBase;
            });

            _localDataSourceAccessor = new Lazy<DataTable>(() =>
            {
                // The invariant locale keeps the table's parsing and comparisons independent of
                // the machine culture.
                var ds = new DataSet { Locale = CultureInfo.InvariantCulture };
                loadTestCaseParameters?.Invoke(this, ds);
                // When there is no loader, or the loader adds no table, an empty table is added so
                // LocalDataSource always returns a table.
                if (ds.Tables.Count == 0)
                {
                    ds.Tables.Add();
                }

                return ds.Tables[0];
            }
            );
        }

        public bool SetFieldWithDirtyCheck<T>(Func<AdoManagedWorkItem, T> fieldGetter, Action<AdoManagedWorkItem, T> fieldSetter, T value)
        {
            // Uses object.Equals, so two nulls count as equal and no set happens; returns true
            // only when the setter ran.
            bool dirty = !Equals(fieldGetter(this), value);
            if (dirty)
                fieldSetter(this, value);

            return dirty;
        }

        public override void UpdateTo(ManagedWorkItem workItem)
        {
            base.UpdateTo(workItem);

            // The cast throws InvalidCastException for any other item type. Because both items now
            // share the same Lazy instances, they see the same test steps and data table, each
            // loaded once.
            _testBaseAccessor = ((AdoManagedWorkItem)workItem)._testBaseAccessor;
            _localDataSourceAccessor = ((AdoManagedWorkItem)workItem)._localDataSourceAccessor;
        }
    }
}
