/*
 * Wraps a Test Case work item for reading and editing. Field properties go through a FieldTracker
 * that records changes as a JSON patch, and relations are held in a tracker whose additions and
 * removals are diffed at save time. Steps and the local data source are parsed lazily from their
 * XML fields; edits to them reach the work item only after FlushSteps or FlushLocalDataSource
 * writes them back into fields. Save creates or updates the work item and then rebuilds all state
 * from the returned item. TestCaseRevisions loads per-revision history comments in growing
 * batches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.AzureDevOps.Synchronizer.TfsIntegration.Services;

namespace BelroDor.AzureDevOps.Synchronizer.TfsIntegration.TypedWrappers
{
    public class TestCase
    {
        private readonly RelationTypes relationTypes;
        private WorkItem workItem;
        private FieldTracker fieldTracker;
        private Lazy<ITestBase> testBaseAccessor;
        private Lazy<DataTable> localDataSourceAccessor;
        private CollectionTracker<ParsedWorkItemRelation> relations;

        public ITestBase TestBase { get { return this.testBaseAccessor.Value; } }
        public DataTable LocalDataSource { get { return this.localDataSourceAccessor.Value; } }
        /// <summary>
        /// A new item is always dirty; an existing one is dirty only when the tracker has pending
        /// patch operations. Unflushed step or data source edits do not count.
        /// </summary>
        public bool IsDirty { get { return !this.workItem.Id.HasValue || this.fieldTracker.GetPatchDocument().Any(); } }
        public bool IsNew { get { return !this.workItem.Id.HasValue; } }

        public int? Id { get { return this.workItem.Id; } }
        public int? Revision { get { return this.workItem.Rev; } }

        public string Title { get { return this.fieldTracker.GetOrDefault<string>("System.Title", null); } set { this.fieldTracker.Set("System.Title", value); } }
        public string State { get { return this.fieldTracker.GetOrDefault<string>("System.State", null); } set { this.fieldTracker.Set("System.State", value); } }
        public string AreaPath { get { return this.fieldTracker.GetOrDefault<string>("System.AreaPath", null); } set { this.fieldTracker.Set("System.AreaPath", value); } }
        public string IterationPath { get { return this.fieldTracker.GetOrDefault<string>("System.IterationPath", null); } set { this.fieldTracker.Set("System.IterationPath", value); } }
        /// <summary>
        /// Unlike Title and the paths, Tags falls back to an empty string rather than null.
        /// </summary>
        public string Tags { get { return this.fieldTracker.GetOrDefault<string>("System.Tags", ""); } set { this.fieldTracker.Set("System.Tags", value); } }

        public string AutomatedTestName { get { return this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestName", null); } set { this.fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestName", value); } }
        public string AutomatedStorage { get { return this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestStorage", null); } set { this.fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestStorage", value); } }
        public string AutomatedTestType { get { return this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestType", null); } set { this.fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestType", value); } }
        public string AutomatedTestId { get { return this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomatedTestId", null); } set { this.fieldTracker.Set("Microsoft.VSTS.TCM.AutomatedTestId", value); } }
        public string AutomationStatus { get { return this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.AutomationStatus", ""); } set { this.fieldTracker.Set("Microsoft.VSTS.TCM.AutomationStatus", value); } }

        /// <summary>
        /// Read with Get rather than GetOrDefault; Create passes this value as the project, so a
        /// new test case needs it set before Save.
        /// </summary>
        public string TeamProject { get { return this.fieldTracker.Get<string>("System.TeamProject"); } set { this.fieldTracker.Set("System.TeamProject", value); } }
        public string Parameters { get { return this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Parameters", ""); } set { this.fieldTracker.Set("Microsoft.VSTS.TCM.Parameters", value); } }

        /// <summary>
        /// The list comes from the CollectionTracker; at save time AddRelations asks that tracker
        /// for what was added and removed since load.
        /// </summary>
        public List<ParsedWorkItemRelation> Relations { get { return this.relations.Items; } }

        public DateTime ChangedDate { get { return this.fieldTracker.Get<DateTime>("System.ChangedDate"); } }
        public string History { get { return this.fieldTracker.GetOrDefault<string>("System.History", null); } }

        public TestCase(WorkItem workItem, RelationTypes relationTypes)
        {
            this.relationTypes = relationTypes;
            Initialize(workItem);
        }

        /// <summary>
        /// Starts from an empty WorkItem with no Id, so IsNew is true and Save will create it.
        /// </summary>
        public TestCase(RelationTypes relationTypes)
            : this(new WorkItem(), relationTypes)
        {
        }

        public T GetCustomFieldValue<T>(string fieldIdentifier, T defaultValue = default(T))
        {
            return this.fieldTracker.GetOrDefault<T>(fieldIdentifier, defaultValue);
        }

        public void SetCustomFieldValue<T>(string fieldIdentifier, T value)
        {
            this.fieldTracker.Set(fieldIdentifier, value);
        }

        /// <summary>
        /// Runs from the constructor and again after every Save, replacing the tracker baseline,
        /// the lazy steps and data source, and the relation baseline with the returned item's
        /// state. Unflushed step or data source edits are discarded at that point.
        /// </summary>
        private void Initialize(WorkItem newWorkItem)
        {
            workItem = newWorkItem;
            this.fieldTracker = new FieldTracker(newWorkItem.Fields);
            // The steps XML is parsed only on the first read of TestBase.
            this.testBaseAccessor = new Lazy<ITestBase>(() =>
            {
                var result = new TestBaseHelper().Create();
                LoadSteps(result);
                return result;
            });

            this.localDataSourceAccessor = new Lazy<DataTable>(() =>
            {
                var ds = new DataSet { Locale = CultureInfo.InvariantCulture };
                LoadLocalDataSource(ds);
                // An empty or non-XML field leaves the DataSet without tables, so an empty table
                // is added and LocalDataSource is never null.
                if (ds.Tables.Count == 0)
                    ds.Tables.Add();
                return ds.Tables[0];
            });

            // The relation indexes captured here are the load-time positions that AddRelations
            // uses for removals.
            this.relations = new CollectionTracker<ParsedWorkItemRelation>(this.relationTypes.ParseRelations(workItem));
        }

        public void Save(IWorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            var savedWorkItem = IsNew ? Create(workItemTrackingClient, comment) : Update(workItemTrackingClient, comment);
            // Reinitializing picks up the new Rev, so the next Update tests against the revision
            // just saved.
            Initialize(savedWorkItem);
        }

        private WorkItem Create(IWorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            // No /rev test is added here because a new item has no revision yet.
            var patchDocument = this.fieldTracker.GetPatchDocument();
            AddRelations(patchDocument);
            AddComment(comment, patchDocument);
            return workItemTrackingClient.CreateWorkItem(patchDocument, this.TeamProject, "Test Case");
        }

        private WorkItem Update(IWorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            if (IsNew)
                throw new InvalidOperationException("Newly created work item cannot be updated!");

            var patchDocument = this.fieldTracker.GetPatchDocument();

            //optimistic concurrency
            patchDocument.Add(new JsonPatchOperation() { Operation = Operation.Test, Path = "/rev", Value = this.workItem.Rev });

            // JSON Patch applies operations in order and fails as a whole, so if the rev test
            // fails no field, relation or comment change is applied.
            AddRelations(patchDocument);
            AddComment(comment, patchDocument);

            return workItemTrackingClient.UpdateWorkItem(patchDocument, this.workItem.Id.Value);
        }

        private void AddRelations(JsonPatchDocument patchDocument)
        {
            ParsedWorkItemRelation[] added, removed;
            // False means nothing changed, and no relation operations are added.
            if (!this.relations.CalculateDiff(out added, out removed))
                return;

            // A relation with no WorkItemUrl costs one GetWorkItem call to look up its target's
            // URL.
            foreach (var relationToAdd in added)
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/relations/-",
                    Value =
                        new
                        {
                            rel = relationToAdd.TypeReferenceName,
                            url = relationToAdd.WorkItemUrl ?? this.relationTypes.GetWorkItemUrl(relationToAdd.WorkItemId)
                        }
                });

            // Uses each relation's index from load time. The adds above append at "/-", so they do
            // not shift these indexes; they go from the highest down, so an earlier removal does
            // not shift a later one.
            foreach (var relationToRemove in removed.OrderByDescending(r => r.RelationIndex))
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Remove,
                    Path = string.Format("/relations/{0}", relationToRemove.RelationIndex)
                });
        }

        private static void AddComment(string comment, JsonPatchDocument patchDocument)
        {
            // A null or empty comment adds nothing; otherwise it is sent as an add on
            // System.History.
            if (!string.IsNullOrEmpty(comment))
                patchDocument.Add(new JsonPatchOperation()
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.History",
                    Value = comment
                });
        }

        public TestCaseRevisions GetRevisions(IWorkItemTrackingHttpClient workItemTrackingClient)
        {
            // The revision array is sized from the current Rev, so an instance taken before a Save
            // does not cover revisions made after it.
            return new TestCaseRevisions(workItem, workItemTrackingClient);
        }

        private static XmlTextReader CreateSafeXmlTextReader(TextReader reader)
        {
            // Prohibiting DTDs and clearing the resolver keeps the field text from declaring
            // entities or pulling in external resources.
            return new XmlTextReader(reader) { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        }

        private void LoadLocalDataSource(DataSet localDataSource)
        {
            var localDataSourceText = this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.LocalDataSource", null);
            if (string.IsNullOrEmpty(localDataSourceText))
                return;
            // Text that does not start with '<' after leading whitespace is not treated as XML and
            // is skipped, leaving the DataSet empty.
            if (!localDataSourceText.TrimStart().StartsWith("<"))
                return;
            using (var xmlReader = CreateSafeXmlTextReader(new StringReader(localDataSourceText)))
            {
                xmlReader.WhitespaceHandling = WhitespaceHandling.None;
                xmlReader.MoveToContent();
                // ReadSchema reads the inline schema that FlushLocalDataSource writes, so column
                // definitions come back along with the rows.
                localDataSource.ReadXml(xmlReader, XmlReadMode.ReadSchema);
                // Marks the loaded rows as unchanged so later edits are the only pending changes.
                localDataSource.AcceptChanges();
            }
        }

        public void FlushLocalDataSource()
        {
            var settings = new XmlWriterSettings { Indent = true };
            var stringBuilder = new System.Text.StringBuilder();
            using (var writer = XmlWriter.Create(stringBuilder, settings))
            {
                // Commits pending row edits on the DataSet that LocalDataSource belongs to before
                // it is serialized with its schema.
                LocalDataSource.DataSet.AcceptChanges();
                LocalDataSource.DataSet.WriteXml(writer, XmlWriteMode.WriteSchema);
            }
            var localDataSourceText = stringBuilder.ToString();
            // Setting the field records it in the tracker, so the next Save sends the new XML.
            this.fieldTracker.Set("Microsoft.VSTS.TCM.LocalDataSource", localDataSourceText);
        }

        private void LoadSteps(ITestBase testBase)
        {
            var stepsXml = this.fieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Steps", null);
            // The steps XML is passed on as read, possibly null, with an empty attachment list.
            testBase.LoadActions(stepsXml, new List<TestAttachmentLink>());
        }

        public void FlushSteps()
        {
            // Reading testBaseAccessor.Value parses the current steps first if TestBase was never
            // read, so flushing without edits still writes regenerated steps XML into the field.
            var stepsText = testBaseAccessor.Value.GenerateXmlFromActions();
            this.fieldTracker.Set("Microsoft.VSTS.TCM.Steps", stepsText);
        }
    }

    public class TestCaseRevision
    {
        public int Revision { get; set; }
        public string HistoryComment { get; set; }
    }

    /// <summary>
    /// Caches revision history comments in an array indexed by revision minus one, sized from the
    /// work item's Rev at construction.
    /// </summary>
    public class TestCaseRevisions
    {
        private readonly IWorkItemTrackingHttpClient workItemTrackingClient;
        private readonly TestCaseRevision[] revisions;
        private readonly int workItemId;
        const int MAX_BUFFER_SIZE = 100;
        /// <summary>
        /// Starts at 2 and doubles after each fetch, capped at 100: 2, 4, 8, 16, 32, 64, 100.
        /// </summary>
        private int loadBufferSize = 2;

        public TestCaseRevisions(WorkItem workItem, IWorkItemTrackingHttpClient workItemTrackingClient)
        {
            this.workItemTrackingClient = workItemTrackingClient;
            this.workItemId = workItem.Id.GetValueOrDefault();
            this.revisions = new TestCaseRevision[workItem.Rev.GetValueOrDefault()];
        }

        /// <summary>
        /// rev is 1-based; a value below 1 or above the Rev seen at construction makes the array
        /// access throw.
        /// </summary>
        public TestCaseRevision GetRevision(int rev)
        {
            if (this.revisions[rev - 1] == null)
                LoadRevisions(rev);
            return this.revisions[rev - 1];
        }

        private void LoadRevisions(int rev)
        {
            // Loads a window ending at rev: with rev 10 and size 4 it requests top 4 after
            // skipping 6. Near the start the window is clamped, so rev 2 with size 4 skips 0.
            var loadFromRev = Math.Max(1, rev - this.loadBufferSize + 1);
            var revisions = this.workItemTrackingClient.GetRevisions(this.workItemId, WorkItemExpand.None, this.loadBufferSize, loadFromRev - 1);
            foreach (var wi in revisions)
            {
                var result = new TestCaseRevision { Revision = wi.Rev.GetValueOrDefault() };
                object historyComment;
                result.HistoryComment = wi.Fields.TryGetValue("System.History", out historyComment) ? (string)historyComment : null;
                // Each result is stored by its own Rev, not by its position in the returned batch.
                this.revisions[result.Revision - 1] = result;
            }

            this.loadBufferSize = Math.Min(this.loadBufferSize * 2, MAX_BUFFER_SIZE);
        }
    }
}
