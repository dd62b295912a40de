/*
 * Typed wrapper around an Azure DevOps test case work item that reads and writes fields through a
 * field tracker, which produces the JSON patch sent on save. Steps and local parameter data are
 * parsed lazily from their XML fields. They are written back to those fields only by FlushSteps or
 * FlushLocalDataSource, which therefore must run before Save for those edits to be sent. Save
 * creates or updates the work item with the field patch, relation additions and removals, and an
 * optional history comment. It then rebuilds the wrapper from the server's response, replacing the
 * tracker, the lazy values and the relation baseline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Identity;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using WorkItem = Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models.WorkItem;

namespace BelroDor.AzureDevOps.TfsIntegration.TypedWrappers
{
    public class TestCase
    {
        private readonly RelationTypes _relationTypes;
        private readonly WorkItemTypes _workItemTypes;
        private readonly BelroDorTracer _tracer;

        /// <summary>
        /// Initialize replaces _workItem and _fieldTracker together with the lazy accessors and
        /// relation tracker. Objects taken from TestBase, LocalDataSource or Relations before Save
        /// belong to the old state.
        /// </summary>
        private WorkItem _workItem;
        private FieldTracker _fieldTracker;

        private Lazy<ITestBase> _testBaseAccessor;
        private Lazy<System.Data.DataTable> _localDataSourceAccessor;
        private CollectionTracker<ParsedWorkItemRelation> _relations;

        public ITestBase TestBase => _testBaseAccessor.Value;
        public System.Data.DataTable LocalDataSource => _localDataSourceAccessor.Value;

        /// <summary>
        /// A new item is always dirty, even with no field set. An existing item is dirty only when
        /// the tracker yields at least one patch operation, and relation changes do not count here.
        /// </summary>
        public bool IsDirty => !_workItem.Id.HasValue || _fieldTracker.GetPatchDocument().Any();
        public bool IsNew => !_workItem.Id.HasValue;

        public int? Id => _workItem.Id;
        public int? Revision => _workItem.Rev;

        public string Title
        {
            get => _fieldTracker.GetOrDefault<string>("System.Title");
            set => _fieldTracker.Set("System.Title", value);
        }

        public string State
        {
            get => _fieldTracker.GetOrDefault<string>("System.State");
            set => _fieldTracker.Set("System.State", value);
        }

        public string AreaPath
        {
            get => _fieldTracker.GetOrDefault<string>("System.AreaPath");
            set => _fieldTracker.Set("System.AreaPath", value);
        }

        public string IterationPath
        {
            get => _fieldTracker.GetOrDefault<string>("System.IterationPath");
            set => _fieldTracker.Set("System.IterationPath", value);
        }

        public string Tags
        {
            // Tags, AutomationStatus and Parameters default to an empty string rather than null
            // when the field is absent.
            get => _fieldTracker.GetOrDefault("System.Tags", "");
            set => _fieldTracker.Set("System.Tags", value);
        }

        public string AutomatedTestName
        {
            get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestName");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestName", value);
        }

        public string AutomatedStorage
        {
            get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestStorage");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestStorage", value);
        }

        public string AutomatedTestType
        {
            get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestType");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestType", value);
        }

        public string AutomatedTestId
        {
            get => _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestId");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestId", value);
        }

        public string AutomationStatus
        {
            get => _fieldTracker.GetOrDefault("Microsoft.VSTS.TCM.AutomationStatus", "");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.AutomationStatus", value);
        }

        public string TeamProject
        {
            // Uses Get rather than GetOrDefault, and Create passes this value as the project of
            // the new work item.
            get => _fieldTracker.Get<string>("System.TeamProject");
            set => _fieldTracker.Set("System.TeamProject", value);
        }

        public string Parameters
        {
            get => _fieldTracker.GetOrDefault("Microsoft.VSTS.TCM.Parameters", "");
            set => _fieldTracker.Set("Microsoft.VSTS.TCM.Parameters", value);
        }

        /// <summary>
        /// The list kept by the relation tracker, which AddRelations diffs against the relations
        /// parsed at load.
        /// </summary>
        public List<ParsedWorkItemRelation> Relations => _relations.Items;


        public DateTime ChangedDate => _fieldTracker.Get<DateTime>("System.ChangedDate");
        public string History => _fieldTracker.GetOrDefault<string>("System.History");

        public TestCase(WorkItem workItem, RelationTypes relationTypes, WorkItemTypes workItemTypes, BelroDorTracer tracer)
        {
            _relationTypes = relationTypes;
            _workItemTypes = workItemTypes;
            _tracer = tracer;

            Initialize(workItem);
        }

        /// <summary>
        /// Wraps an empty work item, so the test case starts without an Id and Save creates it.
        /// </summary>
        public TestCase(RelationTypes relationTypes, WorkItemTypes workItemTypes, BelroDorTracer tracer)
            : this(new WorkItem(), relationTypes, workItemTypes, tracer)
        {
        }

        public T GetCustomFieldValue<T>(string fieldIdentifier, T defaultValue = default)
        {
            return _fieldTracker.GetOrDefault(fieldIdentifier, defaultValue);
        }

        public void SetCustomFieldValue<T>(string fieldIdentifier, T value)
        {
            _fieldTracker.Set(fieldIdentifier, value);
        }

        /// <summary>
        /// Asks the tracker whether the field changed since load, not whether it holds a value.
        /// </summary>
        public bool HasCustomValueSet(string fieldIdentifier)
        {
            return _fieldTracker.HasChanged(fieldIdentifier);
        }

        private void Initialize(WorkItem newWorkItem)
        {
            _workItem = newWorkItem;
            _fieldTracker = new FieldTracker(newWorkItem.Fields);

            // Steps are parsed from the Steps field on first access to TestBase, not when the test
            // case loads.
            _testBaseAccessor = new Lazy<ITestBase>(() =>
            {
                var base1 = new Microsoft.TeamFoundation.TestManagement.WebApi.TestBaseHelper().Create();
                LoadSteps(base1);
                return base1;
            });
            // The invariant culture keeps parsed and written values independent of the machine
            // locale. When no table was read, an empty one is added, so LocalDataSource always has
            // a table.
            _localDataSourceAccessor = new Lazy<System.Data.DataTable>(() =>
            {
                var dataSet = new System.Data.DataSet { Locale = CultureInfo.InvariantCulture };
                LoadLocalDataSource(dataSet);
                if (dataSet.Tables.Count == 0)
                    dataSet.Tables.Add();
                return dataSet.Tables[0];
            });

            // Relations are parsed from the work item once here and become the baseline for later
            // diffs.
            _relations = new CollectionTracker<ParsedWorkItemRelation>(_relationTypes.ParseRelations(_workItem));
        }

        public void Save(IWorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            // The wrapper is rebuilt from the returned work item, which carries the new Id and
            // revision, so a new item is no longer IsNew after saving.
            var newWorkItem = IsNew ? Create(workItemTrackingClient, comment) : Update(workItemTrackingClient, comment);
            Initialize(newWorkItem);
        }

        private WorkItem Create(IWorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            var patchDocument = _fieldTracker.GetPatchDocument();
            AddRelations(patchDocument);
            AddComment(comment, patchDocument);

            // No revision test is added here, since a new item has no revision to compare against.
            return workItemTrackingClient.CreateWorkItem(patchDocument, TeamProject, _workItemTypes.TestCase);
        }

        private WorkItem Update(IWorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            if (IsNew)
            {
                throw new InvalidOperationException("Newly created work item cannot be updated!");
            }

            var patchDocument = _fieldTracker.GetPatchDocument();

            // The JSON Patch test on /rev makes the server reject the whole patch when the stored
            // revision differs from the one loaded. A concurrent save then fails this request
            // instead of being overwritten.
            patchDocument.Add(new JsonPatchOperation()
            {
                Operation = Operation.Test,
                Path = "/rev",
                Value = _workItem.Rev
            });

            AddRelations(patchDocument);
            AddComment(comment, patchDocument);

            return workItemTrackingClient.UpdateWorkItem(patchDocument, _workItem.Id.Value);
        }

        private void AddRelations(JsonPatchDocument patchDocument)
        {
            // CalculateDiff returns false when nothing changed, and the patch is then left
            // untouched.
            if (!_relations.CalculateDiff(out var added, out var removed))
                return;

            foreach (var item in added)
            {
                var attributes = item.Attributes;
                var url = item.TargetUrl;

                // A relation without a target URL gets its URL and attributes from the relation
                // types helper.
                if (item.TargetUrl == null)
                    url = _relationTypes.GetWorkItemRelationUrl(item, out attributes);


                // The path /relations/- appends to the end of the relation list.
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/relations/-",
                    Value = new
                    {
                        rel = item.TypeReferenceName,
                        url,
                        attributes
                    }
                });
            }

            // Removals address relations by their original index, from the highest down, so an
            // earlier removal does not shift a later index.
            foreach (var item in removed.OrderByDescending(r => r.RelationIndex))
            {
                // Additions are appended at the end before these removals run, so the original
                // indexes still hold. Example: removals at indexes 1 and 3 become /relations/3 and
                // then /relations/1.
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Remove,
                    Path = $"/relations/{item.RelationIndex}"
                });
            }
        }

        /// <summary>
        /// A null or empty comment adds nothing. If the tracked fields already set System.History,
        /// that operation becomes an add carrying the comment, so only one operation targets that
        /// path.
        /// </summary>
        private static void AddComment(string comment, JsonPatchDocument patchDocument)
        {
            if (!string.IsNullOrEmpty(comment))
            {
                string historyFieldPath = "/fields/System.History";
                var opStatement = patchDocument.FirstOrDefault(op => op.Path == historyFieldPath);

                if (opStatement != null)
                {
                    opStatement.Operation = Operation.Add;
                    opStatement.Value = comment;
                }
                else
                {
                    patchDocument.Add(new JsonPatchOperation()
                    {
                        Operation = Operation.Add,
                        Path = historyFieldPath,
                        Value = comment
                    });
                }
            }
        }

        /// <summary>
        /// Revision history is read through the client for the work item this wrapper currently
        /// holds.
        /// </summary>
        public TestCaseRevisions GetRevisions(IWorkItemTrackingHttpClient workItemTrackingClient)
        {
            return new TestCaseRevisions(_workItem, workItemTrackingClient);
        }

        /// <summary>
        /// Prohibiting DTDs and clearing the resolver stop the XML from pulling in external
        /// entities or documents.
        /// </summary>
        private static XmlTextReader CreateSafeXmlTextReader(TextReader reader)
        {
            return new XmlTextReader(reader)
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
        }

        private void LoadLocalDataSource(System.Data.DataSet localDataSource)
        {
            string localDataSourceXml = _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.LocalDataSource");
            // A value that is empty or does not start with '<' after leading whitespace counts as
            // no data and leaves the data set empty.
            if (string.IsNullOrEmpty(localDataSourceXml) || !localDataSourceXml.TrimStart(new char[0]).StartsWith("<"))
                return;
            try
            {
                using (var xmlTextReader = CreateSafeXmlTextReader(new StringReader(localDataSourceXml)))
                {
                    xmlTextReader.WhitespaceHandling = WhitespaceHandling.None;
                    xmlTextReader.MoveToContent();
                    // ReadSchema uses the inline schema that FlushLocalDataSource writes with
                    // WriteSchema. AcceptChanges marks the loaded rows as unchanged.
                    localDataSource.ReadXml(xmlTextReader, System.Data.XmlReadMode.ReadSchema);
                    localDataSource.AcceptChanges();
                }
            }
            catch (Exception ex)
            {
                // Malformed XML is logged as a warning, so a bad field does not stop the test case
                // from loading.
                _tracer.TraceWarning("Ignoring invalid parameter data retrieved from Azure DevOps.", ex);
            }

        }

        /// <summary>
        /// Serializes the whole data set, schema included, as indented XML into the LocalDataSource
        /// field. If LocalDataSource was never read, it is first built from the field.
        /// </summary>
        public void FlushLocalDataSource()
        {
            var settings = new System.Xml.XmlWriterSettings
            {
                Indent = true
            };
            var sb = new System.Text.StringBuilder();
            string xml;
            using (XmlWriter xw = XmlWriter.Create(sb, settings))
            {
                LocalDataSource.DataSet.AcceptChanges();
                LocalDataSource.DataSet.WriteXml(xw, System.Data.XmlWriteMode.WriteSchema);
            }
            xml = sb.ToString();

            _fieldTracker.Set("Microsoft.VSTS.TCM.LocalDataSource", xml);
        }

        /// <summary>
        /// An empty attachment list is passed, so steps load without attachment links.
        /// </summary>
        private void LoadSteps(ITestBase testBase)
        {
            string str = _fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Steps");
            testBase.LoadActions(str, new List<TestAttachmentLink>());
        }

        /// <summary>
        /// Regenerates the Steps XML from the current actions and stores it in the tracker. If
        /// TestBase was never read, the existing steps are parsed first.
        /// </summary>
        public void FlushSteps()
        {
            string documentXml = _testBaseAccessor.Value.GenerateXmlFromActions();
            _fieldTracker.Set("Microsoft.VSTS.TCM.Steps", documentXml);
        }
    }
}
