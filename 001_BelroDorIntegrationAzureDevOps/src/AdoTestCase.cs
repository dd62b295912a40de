/*
 * Represents a test case work item whose fields live in the base class's field tracker, and
 * exposes the test-management fields as typed properties keyed by their reference names. Steps and
 * the parameter data table are built lazily on first access, using loader callbacks supplied at
 * construction. UpdateTo takes those lazy loaders over from a newer instance.
 * SetFieldWithDirtyCheck writes a field only when its value changes and reports whether it did.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Analyzing;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoTestCase : TestCase
    {
        /// <summary>
        /// Built once, on the first read of TestBase. UpdateTo may replace it with another
        /// instance's accessor, whose loader then receives that other instance.
        /// </summary>
        private Lazy<ITestBase> _testBaseAccessor;
        private Lazy<DataTable> _localDataSourceAccessor;
        public ITestBase TestBase => _testBaseAccessor.Value;

        public int? Revision => _fieldTracker.GetOrDefault<int?>("__adoRev");

        public string? State
        {
            get => _fieldTracker.GetOrDefault<string?>("System.State");
            set => _fieldTracker.Set("System.State", value);
        }

        public string Parameters
        {
            // Falls back to an empty string, so callers never see null here; AutomationStatus does
            // the same.
            get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Parameters", "");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.Parameters", value);
        }

        public DataTable LocalDataSource => _localDataSourceAccessor.Value;

        public string? AutomatedTestName
        {
            get => _fieldTracker.GetOrDefault<string?>("Microsoft.VSTS.TCM.AutomatedTestName");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestName", value);
        }

        public string? AutomatedStorage
        {
            get => _fieldTracker.GetOrDefault<string?>("Microsoft.VSTS.TCM.AutomatedTestStorage");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestStorage", value);
        }

        public string? AutomatedTestType
        {
            get => _fieldTracker.GetOrDefault<string?>("Microsoft.VSTS.TCM.AutomatedTestType");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestType", value);
        }

        public string? AutomatedTestId
        {
            get => _fieldTracker.GetOrDefault<string?>("Microsoft.VSTS.TCM.AutomatedTestId");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestId", value);
        }

        public string AutomationStatus
        {
            get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomationStatus", "");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomationStatus", value);
        }

        /// <summary>
        /// Uses a case-sensitive ordinal comparison against the synchronizer's constant, so an
        /// empty status counts as not automated.
        /// </summary>
        public bool IsAutomated => AutomationStatus.Equals(AdoTestCaseSynchronizer.AutomatedStatus);

        public AutomationSettings GetAutomationSettings() => new AutomationSettings(AutomatedStorage, AutomatedTestName, AutomatedTestType);

        public AdoTestCase(TestCaseIdentifier identifier, IDictionary<string, object> fields, ParsedWorkItemRelation[] relations,
            Action<TestCase, DataSet>? loadTestCaseParameters = null,
            Action<TestCase, ITestBase>? loadStepsToAdoStepsBase = null)
            : base(identifier, fields, relations)
        {
            // The test base is created empty and then filled by the optional callback; with no
            // callback it stays empty.
            _testBaseAccessor = new Lazy<ITestBase>(() =>
            {
                var testBase = new TestBaseHelper().Create();
                loadStepsToAdoStepsBase?.Invoke(this, testBase);
                return testBase;
            });
            // If the callback adds no table, an empty one is added so that Tables[0] always
            // exists.
            _localDataSourceAccessor = new Lazy<DataTable>(() =>
            {
                var dataSet = new DataSet { Locale = CultureInfo.InvariantCulture };
                loadTestCaseParameters?.Invoke(this, dataSet);
                if (dataSet.Tables.Count == 0)
                    dataSet.Tables.Add();
                return dataSet.Tables[0];
            });
        }

        /// <summary>
        /// Reads the current value with the getter and compares it to value with object.Equals, so
        /// two nulls count as equal; the setter runs only on a difference. For example, a current
        /// value of "A.B" and a value of "A.B" returns false and writes nothing.
        /// </summary>
        public bool SetFieldWithDirtyCheck<T>(Func<AdoTestCase, T> fieldGetter, Action<AdoTestCase, T> fieldSetter, T value)
        {
            if (Equals(fieldGetter(this), value))
                return false;

            fieldSetter(this, value);
            return true;
        }

        public override void UpdateTo(TestCase testCase)
        {
            base.UpdateTo(testCase);
            // The casts throw InvalidCastException if testCase is not an AdoTestCase. Because the
            // accessors are shared, an already loaded TestBase or LocalDataSource is reused rather
            // than loaded again.
            _testBaseAccessor = ((AdoTestCase)testCase)._testBaseAccessor;
            _localDataSourceAccessor = ((AdoTestCase)testCase)._localDataSourceAccessor;
        }
    }
}
