/*
 * Maps test cases between the synchronizer's generic model and Zephyr Scale API v1 test cases in a
 * Jira project. OnAuthenticated must run first: it loads the project's custom test-case fields,
 * creates the source-version field if it is missing, and builds the field-information table that
 * QueryFieldInformation and SetZephyrScaleField read. GetTestCase turns a remote test case into a
 * field dictionary plus 'Tests' relations, parsing BDD scripts into steps and parameters.
 * SaveTestCase collects tracked field and relation changes into a fresh request object, creates or
 * updates the remote case, then reads it back. GetTestCaseChangeInfo compares a hash of the remote
 * content with the stored source version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using BelroDor.Analyzing;
using BelroDor.Configuration.AdvancedConfiguration;
using BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Api;
using BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using TestCase = BelroDor.Integration.TestCaseManagement.TestCase;
using ZephyrScaleTestCase = BelroDor.Integration.Jira.ZephyrScale.RestApiV1.Models.TestCase;

namespace BelroDor.Integration.Jira.ZephyrScale
{
    public class JiraZephyrScaleApiV1IntegrationServices : JiraIntegrationServices
    {
        /// <summary>
        /// Property names that QueryFieldInformation reports as BuiltIn; every other reflected
        /// test-case property is reported as Custom (see OnAuthenticated).
        /// </summary>
        internal static readonly string[] RestrictedFieldIdentifiers = [
            "Key", "ProjectKey", "Name", "Labels", "CustomFields", 
            "IssueLinks", "TestScript"
        ];

        private readonly ITestCaseSyncHashCalculator _testCaseSyncHashCalculator;
        private readonly RemoteTestCaseParser _remoteTestCaseParser;
        /// <summary>
        /// Created on first use of ZephyrScaleConnection, not in the constructor, through the
        /// overridable factory below.
        /// </summary>
        private readonly Lazy<IZephyrScaleApiV1Connection> _zephyrScaleConnection;
        private readonly GherkinStepParser _gherkinStepParser;

        /// <summary>
        /// Both arrays stay null until OnAuthenticated fills them; SetZephyrScaleField, its
        /// unknown-field warning and QueryFieldInformation dereference them, so they depend on that
        /// call having happened.
        /// </summary>
        private CustomField[] _customFields;
        private FieldInformation[] _fieldInformation;

        internal IZephyrScaleApiV1Connection ZephyrScaleConnection => _zephyrScaleConnection.Value;

        public override string ApiVersion => base.ApiVersion + "/1";

        public JiraZephyrScaleApiV1IntegrationServices(IJiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings, ITestCaseSyncHashCalculator testCaseSyncHashCalculator, RemoteTestCaseParser remoteTestCaseParser, GherkinStepParser gherkinStepParser) : base(jiraApiConnection, tracer, settings)
        {
            _testCaseSyncHashCalculator = testCaseSyncHashCalculator;
            _remoteTestCaseParser = remoteTestCaseParser;
            _gherkinStepParser = gherkinStepParser;
            _zephyrScaleConnection = new Lazy<IZephyrScaleApiV1Connection>(() => CreateZephyrScaleApiV1Connection(tracer, settings));
        }

        protected virtual IZephyrScaleApiV1Connection CreateZephyrScaleApiV1Connection(BelroDorTracer tracer, SyncSettings settings)
        {
            return ZephyrScaleApiV1Connection.Create(tracer, settings);
        }

        public override void OnAuthenticated(IRemoteConnection remoteConnection)
        {
            base.OnAuthenticated(remoteConnection);

            // A null response is treated as a project with no custom fields.
            _customFields = ZephyrScaleConnection.Api.GetCustomTestCaseFields(_jiraApiConnection.ProjectId) ?? [];

            // An archived field with the source-version name does not count, so creation is
            // attempted in that case; a failed HTTP request becomes a fatal error that asks for
            // admin rights or manual creation.
            var sourceVersionField = _customFields.FirstOrDefault(f => f.Name == "BelroDor-Source-Version" && !f.Archived);
            if (sourceVersionField == null)
            {
                try
                {
                    ZephyrScaleConnection.Api.CreateCustomField(new CustomField()
                    {
                        Name = "BelroDor-Source-Version",
                        Category = "TEST_CASE",
                        Type = "SINGLE_LINE_TEXT",
                        Description = "Source version of local Test Cases synchronized by BelroDor",
                        ProjectKey = _settings.RemoteProjectName
                    });
                    _tracer.TraceInformation("The custom Test Case field required for BelroDor has been created for this project.");
                }
                catch (HttpRequestException ex)
                {
                    throw new BelroDorException(ErrorCode.CannotCreateRequiredZephyrCustomTestCaseField, "The custom Test Case field required for BelroDor was not not defined and could not be created. Try to rerun the synchronization with admin credentials or create the custom Test Case field manually (name: 'BelroDor-Source-Version', type: 'Text Field (Single Line)').", ex);
                }
            }

            // Reflected properties listed in RestrictedFieldIdentifiers become BuiltIn and the
            // rest Custom, then each project custom field is appended as BuiltInReadOnly;
            // QueryFieldInformation searches this array in order, so a property wins over a custom
            // field of the same name.
            _fieldInformation = GetZephyrScaleProperties().Select(p => new FieldInformation(p.Name, p.Name, RestrictedFieldIdentifiers.Contains(p.Name) ? FieldType.BuiltIn : FieldType.Custom))
                .Concat(_customFields.Select(f => new FieldInformation(f.Name, f.Name, FieldType.BuiltInReadOnly))).ToArray();
        }

        /// <summary>
        /// Public instance properties of the v1 test-case model, minus the excluded ones; used both
        /// to read fields and to resolve field names when writing.
        /// </summary>
        private IEnumerable<PropertyInfo> GetZephyrScaleProperties()
        {
            // These three are kept out of the generic property mapping; CustomFields and
            // TestScript have dedicated handling in this class.
            string[] ignoredProperties = ["CustomFields", "Parameters", "TestScript"];
            var properties = typeof(ZephyrScaleTestCase).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanWrite || p.CanRead)
                .Where(p => !ignoredProperties.Contains(p.Name));
            return properties;
        }

        /// <summary>
        /// Flattens a test case into name-to-value pairs: non-null properties keyed by property
        /// name, then each custom field keyed by its own name. Dictionary.Add throws
        /// ArgumentException if a custom-field name repeats a property name already added.
        /// </summary>
        private Dictionary<string, object> GetZephyrScaleFields(ZephyrScaleTestCase testCase)
        {
            var fields = new Dictionary<string, object>();
            var builtInFields = GetZephyrScaleProperties();
            foreach (var builtInField in builtInFields)
            {
                object value = builtInField.GetValue(testCase);
                if (value is null) continue;
                fields.Add(builtInField.Name, value);
            }
            if (testCase.CustomFields is not null)
                foreach (var customField in testCase.CustomFields)
                {
                    fields.Add(customField.Key, customField.Value);
                }
            return fields;
        }

        private void SetZephyrScaleField(string fieldName, object value, ZephyrScaleTestCase testCaseUpdateOrCreate)
        {
            // Property names match case-insensitively, so 'name' sets Name; a value of the wrong
            // type makes SetValue throw, which is wrapped below with the field name and value.
            var builtInProperty = GetZephyrScaleProperties().FirstOrDefault(p => p.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
            if (builtInProperty is not null)
            {
                try
                {
                    builtInProperty.SetValue(testCaseUpdateOrCreate, value);
                }
                catch (Exception ex)
                {
                    throw new BelroDorIntegrationException(ErrorCode.CannotSetZephyrScaleField, $"Unable to set Zephyr Scale field '{fieldName}' to value '{value}'", ex);
                }
            }
            else
            {
                // Custom fields also match case-insensitively but are stored under the
                // definition's own spelling, e.g. an update for 'priority' against a field defined
                // as 'Priority' writes key 'Priority'. A name matching neither is only traced as a
                // warning and the value is dropped.
                var customField = _customFields.FirstOrDefault(p => p.Name.Equals(fieldName, StringComparison.InvariantCultureIgnoreCase));
                if (customField is not null)
                {
                    testCaseUpdateOrCreate.CustomFields ??= [];
                    testCaseUpdateOrCreate.CustomFields[customField.Name] = value;
                }
                else
                    _tracer.TraceWarning(WarningCode.UnknownTestCaseField, $"Unable to set custom field '{fieldName}': no field definition found. Available built-in fields: {string.Join(", ", GetZephyrScaleProperties().Select(p => p.Name))}; defined custom Test Case fields: {string.Join(", ", _customFields.Select(cf => cf.Name))}");
            }
        }

        public override TestCase GetTestCase(TestCaseIdentifier testCaseId)
        {
            ZephyrScaleTestCase issue;
            try
            {
                // HTTP failures while fetching are rethrown as integration errors; other exception
                // types pass through unchanged.
                issue = ZephyrScaleConnection.Api.GetTestCase(testCaseId.GetExistingStringId());
            }
            catch (HttpRequestException ex)
            {
                throw new BelroDorIntegrationException(ErrorCode.CannotGetTestCase, ex);
            }

            // Fixed keys first: title, labels joined with ';' (empty string when there are none),
            // steps, parameters and, when present, the source version as text.
            var fields = new Dictionary<string, object>();
            fields["System.Title"] = issue.Name;
            fields["System.Tags"] = issue.Labels == null ? "" : string.Join(";", issue.Labels);

            fields["__testCaseSteps"] = ParseSteps(issue.TestScript, out var testCaseParameters);
            // Missing or non-BDD scripts give no parameters, which are stored as an empty array
            // rather than null.
            fields["__testCaseParameters"] = testCaseParameters ?? [];
            if (issue.CustomFields is not null && issue.CustomFields.TryGetValue("BelroDor-Source-Version", out var realValue) && realValue is not null)
            {
                fields["__testCaseSourceVersion"] = realValue.ToString();
            }

            // Raw properties and custom fields are added alongside the fixed keys under their own
            // names, so e.g. both 'System.Title' and 'Name' hold the test case name.
            var customFields = GetZephyrScaleFields(issue);
            foreach (var customField in customFields)
                fields.Add(customField.Key, customField.Value);

            var testsLinkName = GetTestsLinkName();
            // Each linked issue key becomes a relation of the 'Tests' type with its list position
            // as index; a null link list gives no relations.
            var relations = issue!.IssueLinks != null ? issue.IssueLinks.Select((il, index) => new ParsedWorkItemRelation(testsLinkName, GenericWorkItemIdentifier.CreateExistingFromStringId(il), testsLinkName, null, index,null,true)).ToArray() : [];

            var testCase = new TestCase(testCaseId, fields, relations);
            return testCase;
        }

        /// <summary>
        /// Only a BDD script is handed to the Gherkin parser; a null script or any other script
        /// type yields no steps and null parameters.
        /// </summary>
        private TestStepData[] ParseSteps(TestCaseTestScript testScript, out TestCaseParameters[] testCaseParameterValues)
        {
            testCaseParameterValues = null;
            if (testScript is null || testScript.Type != TestCaseTestScriptType.BDD)
                return Array.Empty<TestStepData>();
            return _gherkinStepParser.ParseSteps(testScript.Text, out testCaseParameterValues);
        }

        public override TestCase SaveTestCase(TestCase testCase, string transactionComment)
        {
            // Starts from an empty model so only the fields that changed are set on the request.
            var testCaseUpdateOrCreate = new ZephyrScaleTestCase();
            var testCaseIdentifier = testCase.Identifier;

            var hasUpdates = SetFieldsForCreateOrUpdate(testCase, testCaseUpdateOrCreate);
            // The relation call comes first in the || so it always runs and fills IssueLinks even
            // when fields already changed.
            hasUpdates = SetUpdatedRelations(testCase, testCaseUpdateOrCreate) || hasUpdates;

            // New cases are always created, even with no tracked changes; existing ones are sent
            // only when something changed.
            if (testCase.IsNew)
            {
                testCaseUpdateOrCreate.ProjectKey = testCase.ProjectKey;
                try
                {
                    var response = ZephyrScaleConnection.Api.CreateTestCase(testCaseUpdateOrCreate);
                    // The key returned by the create call replaces the new identifier so the
                    // read-back below fetches the created case.
                    testCaseIdentifier = TestCaseIdentifier.CreateExistingFromStringId(response.Key);
                }
                catch (HttpRequestException ex)
                {
                    throw new BelroDorIntegrationException(ErrorCode.CannotCreateTestCase, "Test Case cannot be created.", ex);
                }
            }
            else
            {
                if (hasUpdates)
                {
                    try
                    {
                        ZephyrScaleConnection.Api.UpdateTestCase(testCaseIdentifier.GetExistingStringId(), testCaseUpdateOrCreate);
                    }
                    catch (HttpRequestException ex)
                    {
                        throw new BelroDorIntegrationException(ErrorCode.CannotUpdateTestCase, $"Test Case #{testCaseIdentifier} cannot be saved.", ex);
                    }
                }
                else
                    _tracer.TraceInformation("No actual changes made to Zephyr Scale Test Case.");
            }

            // Reading the saved case back and applying it with UpdateTo leaves both the passed-in
            // instance and the return value holding the remote state.
            var newTestCase = GetTestCase(testCaseIdentifier);
            testCase.UpdateTo(newTestCase);
            return newTestCase;
        }

        private bool SetUpdatedRelations(TestCase testCase, ZephyrScaleTestCase testCaseUpdateOrCreate)
        {
            // Returns false without touching IssueLinks when the tracker reports no difference.
            if (!testCase.RelationTracker.CalculateDiff(out var addedRelations, out var removedRelations))
                return false;

            CheckTargetTypes(addedRelations);

            // IssueLinks is built from every work-item link the tracker currently holds, not only
            // the added ones, so the request carries the full link list.
            var issueLinkRelations = testCase.RelationTracker.Items.Where(r => r.IsWorkItemLink);
            testCaseUpdateOrCreate.IssueLinks = issueLinkRelations.Select(r => r.TargetIdentifier.GetExistingStringId()).ToArray();

            return true;
        }

        /// <summary>
        /// Null or short values pass through; a longer one is cut to maxSize - 3 characters plus
        /// '...', e.g. a 300-character name with maxSize 255 becomes 252 characters + '...' = 255.
        /// maxSize must be at least 3 for Substring to succeed.
        /// </summary>
        private string GetTruncatedValue(string value, int maxSize, string fieldName)
        {
            if (value == null || value.Length <= maxSize)
                return value;
            _tracer.TraceWarning(WarningCode.TruncatedTestCaseFieldValue, $"The value provided for the field '{fieldName}' exceeded the maximum allowed length of {maxSize}. The value has been truncated. Value: '{value}'");
            return value.Substring(0, maxSize - 3) + "...";
        }

        private bool SetFieldsForCreateOrUpdate(TestCase testCase, ZephyrScaleTestCase testCaseUpdateOrCreate)
        {
            var hasChanges = false;
            bool stepsAndParametersNeedUpdate = false;

            // Each tracked update is routed by field id; steps and parameters only set a flag so
            // the script is rebuilt once after the loop.
            foreach (var update in testCase.FieldTracker.GetUpdates())
            {
                switch (update.FieldId)
                {
                    case "System.Title":
                        var name = GetTruncatedValue(update.ValueAsString, 255, "Name");
                        // Comparing after truncation means an over-long title whose truncated form
                        // equals the stored name is not sent again.
                        if (testCase.FieldTracker.GetOriginalOrDefault<string>("System.Title") != name)
                        {
                            testCaseUpdateOrCreate.Name = name;
                            hasChanges = true;
                        }
                        break;
                    case "System.Tags":
                        // Tags are ';'-separated with empty entries dropped: 'a;;b' gives ['a',
                        // 'b'] and null gives an empty array, which still counts as a change.
                        testCaseUpdateOrCreate.Labels = (update.ValueAsString ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        hasChanges = true;
                        break;
                    case "__testCaseSourceHash":
                        // real fields value is stored in hash, visual value should be stored as source version
                        if (update.Value is ScenarioSyncHash hash)
                        {
                            // Adds to the CustomFields dictionary, keeping any custom values set
                            // earlier in this loop.
                            testCaseUpdateOrCreate.CustomFields ??= [];
                            testCaseUpdateOrCreate.CustomFields["BelroDor-Source-Version"] = hash.GetTrackableHashRepresentation();
                            hasChanges = true;
                        }
                        break;
                    case "__testCaseSteps":
                        stepsAndParametersNeedUpdate = true;
                        break;
                    case "__testCaseParameters":
                        stepsAndParametersNeedUpdate = true;
                        break;
                    default:
                        // Other system fields are ignored; anything else is written as a property
                        // or custom field by name.
                        if (!FieldIdentifiers.IsSystemField(update.FieldId))
                        {
                            SetZephyrScaleField(update.FieldId, update.Value, testCaseUpdateOrCreate);
                            hasChanges = true;
                        }
                        break;
                }
            }

            if (stepsAndParametersNeedUpdate)
            {
                // The whole script is regenerated from the test case's current steps and
                // parameters, whichever of the two changed.
                SetStepsAndParameters(testCase.TestSteps, testCase.TestCaseParameters, testCaseUpdateOrCreate);
                hasChanges = true;
            }

            return hasChanges;
        }

        private void SetStepsAndParameters(TestStepData[] testCaseTestSteps, TestCaseParameters[] testCaseTestCaseParameters, ZephyrScaleTestCase testCaseUpdateOrCreate)
        {
            // Replaces any existing script with a BDD script whose text is the Gherkin generated
            // from the steps and parameters.
            testCaseUpdateOrCreate.TestScript = new TestCaseTestScript() { Type = TestCaseTestScriptType.BDD, Text = _gherkinStepParser.GetGherkinText(testCaseTestSteps, testCaseTestCaseParameters) };
        }

        public override TestCaseChangeInfo GetTestCaseChangeInfo(TestCase testCase, IKeywordParser keywordParser)
        {
            // Returns null for unsaved cases and for cases with no stored source version.
            if (testCase.Identifier.IsNew)
                return null;
            var sourceVersion = testCase.FieldTracker.GetOrDefault<string>("__testCaseSourceVersion");
            if (sourceVersion == null)
                return null;
            // The remote content is re-parsed and hashed; LastChangedByBelroDor is true only when
            // that hash equals the test-case hash recorded in the stored source version.
            var testCaseBundle = _remoteTestCaseParser.ParseSourceData(testCase, keywordParser);
            var testCaseHash = _testCaseSyncHashCalculator.CalculateForRemote(testCaseBundle);
            var sourceHash = _testCaseSyncHashCalculator.Parse(sourceVersion);

            return new TestCaseChangeInfo() { SourceHash = sourceHash, LastChangedByBelroDor = testCaseHash.Equals(sourceHash.TestCaseHash) };
        }

        protected override string GetTestsLinkName()
        {
            return "Tests";
        }

        public override RelationType[] GetTestCaseRelationTypes()
        {
            return
            [
                new RelationType()
                {
                    Name = GetTestsLinkName(), ReferenceName = GetTestsLinkName()
                }
            ];
        }

        public override FieldInformation QueryFieldInformation(string fieldIdOrName)
        {
            // System fields are editable built-ins, except the title, which becomes read-only when
            // the DoNotSynchronizeTitle customization is enabled.
            if (FieldIdentifiers.IsSystemField(fieldIdOrName))
            {
                bool isSupportedAndEditable = true;
                if (isSupportedAndEditable && fieldIdOrName == "System.Title" && _settings.Configuration.Customizations.DoNotSynchronizeTitle.Enabled)
                    isSupportedAndEditable = false;
                return new FieldInformation(fieldIdOrName, fieldIdOrName, isSupportedAndEditable ? FieldType.BuiltIn : FieldType.BuiltInReadOnly);
            }

            // Other names are looked up in the table built by OnAuthenticated, matching name or
            // identifier case-insensitively; an unknown name returns null.
            var field = _fieldInformation.FirstOrDefault(f => f.FieldName.Equals(fieldIdOrName, StringComparison.OrdinalIgnoreCase) || f.FieldIdentifier.Equals(fieldIdOrName, StringComparison.InvariantCultureIgnoreCase));
            return field;
        }
    }
}
