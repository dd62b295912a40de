/*
 * Represents one Azure DevOps test case work item as a view over its raw field dictionary and
 * relation list, each wrapped in a tracker. Standard fields are read and written by their
 * reference names. Keys beginning with "__" hold the steps, parameters, revision and source hash.
 * The parameter table and the test base are built lazily through callbacks passed to the
 * constructor. UpdateTo replaces all of this state with another instance's, carrying over the
 * previous source hash only when the new tracker has no change for it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps.Integration.TestCaseManagement
{
    public class TestCase
    {
        private readonly RelationTypes _relationTypes;
        private FieldTracker _fieldTracker;
        private Lazy<ITestBase> _testBaseAccessor;
        private Lazy<DataTable> _localDataSourceAccessor;
        private CollectionTracker<ParsedWorkItemRelation> _relations;

        /// <summary>
        /// Steps are stored in the field tracker under a reserved key, so they go through the same
        /// tracker as ordinary fields.
        /// </summary>
        public TestStepData[] TestSteps
        {
            get => _fieldTracker.GetOrDefault<TestStepData[]>("__testCaseSteps", null);
            set => _fieldTracker.Set("__testCaseSteps", value);
        }

        public TestCaseParameters[] TestCaseParameters
        {
            get => _fieldTracker.GetOrDefault<TestCaseParameters[]>("__testCaseParameters", null);
            set => _fieldTracker.Set("__testCaseParameters", value);
        }

        public ITestBase TestBase => _testBaseAccessor.Value;

        public DataTable LocalDataSource => _localDataSourceAccessor.Value;

        public bool IsNew => Identifier.IsNew;
        public TestCaseIdentifier Identifier { get; internal set; }
        public int? Revision => _fieldTracker.GetOrDefault<int?>("__adoRev", null);
        public string Title { get => _fieldTracker.GetOrDefault<string>("System.Title", null); set => _fieldTracker.Set("System.Title", value); }
        public string State { get => _fieldTracker.GetOrDefault<string>("System.State", null); set => _fieldTracker.Set("System.State", value); }
        public string AreaPath { get => _fieldTracker.GetOrDefault<string>("System.AreaPath", null); set => _fieldTracker.Set("System.AreaPath", value); }
        public string IterationPath { get => _fieldTracker.GetOrDefault<string>("System.IterationPath", null); set => _fieldTracker.Set("System.IterationPath", value); }
        /// <summary>
        /// Tags, AutomationStatus and Parameters default to an empty string when absent; the other
        /// text fields default to null.
        /// </summary>
        public string Tags { get => _fieldTracker.GetOrDefault<string>("System.Tags", ""); set => _fieldTracker.Set("System.Tags", value); }
        public string AutomatedTestName { get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestName", null); set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestName", value); }
        public string AutomatedStorage { get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestStorage", null); set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestStorage", value); }
        public string AutomatedTestType { get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestType", null); set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestType", value); }
        public string AutomatedTestId { get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestId", null); set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestId", value); }
        public string AutomationStatus { get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomationStatus", ""); set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomationStatus", value); }
        /// <summary>
        /// TeamProject and ChangedDate use Get rather than GetOrDefault, so they supply no fallback
        /// value.
        /// </summary>
        public string TeamProject { get => _fieldTracker.Get<string>("System.TeamProject"); set => _fieldTracker.Set("System.TeamProject", value); }
        public string Parameters { get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Parameters", ""); set => _fieldTracker.Set("Microsoft.VSTS.TCM.Parameters", value); }

        /// <summary>
        /// Returns the tracker's live list; after UpdateTo this is the other instance's list.
        /// </summary>
        public List<ParsedWorkItemRelation> Relations => _relations.Items;
        public DateTime ChangedDate => _fieldTracker.Get<DateTime>("System.ChangedDate");

        public FieldTracker FieldTracker => _fieldTracker;
        public CollectionTracker<ParsedWorkItemRelation> RelationTracker => _relations;
        public RelationTypes RelationTypes => _relationTypes;

        public TestCase(TestCaseIdentifier identifier, IDictionary<string, object> fields, ParsedWorkItemRelation[] relations, RelationTypes relationTypes, Action<TestCase, DataSet> loadTestCaseParameters = null, Action<TestCase, ITestBase> loadStepsToAdoStepsBase = null)
        {
            Identifier = identifier;
            _fieldTracker = new FieldTracker(fields);
            _relations = new CollectionTracker<ParsedWorkItemRelation>(relations);
            _relationTypes = relationTypes;

            // The table is built only on first access. The callback fills a DataSet with invariant
            // culture, and an empty table is added if the callback adds none, so Tables[0] always
            // exists.
            _localDataSourceAccessor = new Lazy<DataTable>(() =>
            {
                var localDataSource = new DataSet { Locale = CultureInfo.InvariantCulture };
                loadTestCaseParameters?.Invoke(this, localDataSource);

                if (localDataSource.Tables.Count == 0)
                {
                    localDataSource.Tables.Add();
                }

                return localDataSource.Tables[0];
            });

            // The test base is created on first access and then filled by the callback. A null
            // callback leaves it as TestBaseHelper created it.
            _testBaseAccessor = new Lazy<ITestBase>(() =>
            {
                var testBase = new TestBaseHelper().Create();
                loadStepsToAdoStepsBase?.Invoke(this, testBase);
                return testBase;
            });
        }

        public void UpdateTo(TestCase testCase)
        {
            // The hash must be read before the tracker is swapped below; after the swap only the
            // new tracker is reachable.
            var sourceHash = _fieldTracker.GetOrDefault<ScenarioSyncHash>("__testCaseSourceHash", null);

            Identifier = testCase.Identifier;
            _fieldTracker = testCase._fieldTracker;
            _relations = testCase._relations;
            // Both lazy factories pass the instance that built them. After they are copied here,
            // the callbacks still receive the other TestCase.
            _localDataSourceAccessor = testCase._localDataSourceAccessor;
            _testBaseAccessor = testCase._testBaseAccessor;

            //keep the source hash if the new field values do not set it
            if (sourceHash != null && !_fieldTracker.HasChanged("__testCaseSourceHash"))
            {
                _fieldTracker.Set("__testCaseSourceHash", sourceHash);
            }
        }

        // custom fields

        public T GetCustomFieldValue<T>(string fieldIdentifier, T defaultValue = default(T))
        {
            return _fieldTracker.GetOrDefault(fieldIdentifier, defaultValue);
        }

        public void SetCustomFieldValue<T>(string fieldIdentifier, T value)
        {
            _fieldTracker.Set(fieldIdentifier, value);
        }

        /// <summary>
        /// Delegates to the tracker's HasChanged, the same check UpdateTo uses for the source hash.
        /// </summary>
        public bool HasCustomValueSet(string fieldIdentifier)
        {
            return _fieldTracker.HasChanged(fieldIdentifier);
        }

        /// <summary>
        /// Calls the setter only when static object.Equals finds the current and new values
        /// different, and reports whether it did. Example: setting Title "Login" to "Login" returns
        /// false with no write. Arrays such as TestSteps compare by reference, so a new array with
        /// equal content still counts as a change.
        /// </summary>
        public bool SetFieldWithDirtyCheck<T>(Func<TestCase, T> fieldGetter, Action<TestCase, T> fieldSetter, T value)
        {
            if (Equals(fieldGetter(this), value))
                return false;

            fieldSetter(this, value);
            return true;
        }
    }
}
