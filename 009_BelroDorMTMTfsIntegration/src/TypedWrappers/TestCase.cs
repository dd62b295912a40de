/*
 * Wraps one Test Case work item and tracks local edits, so that a save sends only a JSON patch of
 * what changed. Field properties go through a FieldTracker built over the work item's field
 * dictionary. Relations go through a CollectionTracker, and the steps and local data source are
 * parsed lazily from their XML fields. Steps and data source edits stay in memory until FlushSteps
 * or FlushLocalDataSource copies them into the tracked fields. Save creates or updates the item
 * and then rebuilds all of this state from the returned work item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace BelroDor.MTM.TfsIntegration.TypedWrappers
{
    public class TestCase
    {
        private readonly RelationTypes relationTypes;
        private WorkItem workItem;
        private FieldTracker fieldTracker;

        /// <summary>
        /// This is lazy, so the steps XML is parsed only when TestBase is first read. Initialize
        /// replaces it, which discards any unflushed step edits.
        /// </summary>
        private Lazy<ITestBase> testBaseAccessor;

        /// <summary>
        /// This is lazy, like the test base. Edits to the returned table are kept only in memory
        /// until FlushLocalDataSource serializes them.
        /// </summary>
        private Lazy<DataTable> localDataSourceAccessor;

        private CollectionTracker<ParsedWorkItemRelation> relations;
        public ITestBase TestBase => testBaseAccessor.Value;
        public DataTable LocalDataSource => localDataSourceAccessor.Value;
        /// <summary>
        /// A new item always counts as dirty, even with no field changes. A saved item is dirty
        /// only when the tracker would emit at least one patch operation. Relation changes are not
        /// part of this check.
        /// </summary>
        public bool IsDirty => !workItem.Id.HasValue || fieldTracker.GetPatchDocument().Any();

        public bool IsNew => !workItem.Id.HasValue;

        public int? Id => workItem.Id;

        public int? Revision => workItem.Rev;

        public string Title
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.Title);
            set => fieldTracker.Set(FieldIdentifiers.Title, value);
        }

        public string State
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.State);
            set => fieldTracker.Set(FieldIdentifiers.State, value);
        }

        public string AreaPath
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.AreaPath);
            set => fieldTracker.Set(FieldIdentifiers.AreaPath, value);
        }

        public string IterationPath
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.IterationPath);
            set => fieldTracker.Set(FieldIdentifiers.IterationPath, value);
        }

        public string Tags
        {
            // Tags, AutomationStatus and Parameters fall back to an empty string when the field is
            // absent. The other string fields fall back to the tracker's default instead.
            get => fieldTracker.GetOrDefault(FieldIdentifiers.Tags, "");
            set => fieldTracker.Set(FieldIdentifiers.Tags, value);
        }

        public string AutomatedTestName
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.AutomatedTestName);
            set => fieldTracker.Set(FieldIdentifiers.AutomatedTestName, value);
        }

        public string AutomatedStorage
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.AutomatedStorage);
            set => fieldTracker.Set(FieldIdentifiers.AutomatedStorage, value);
        }

        public string AutomatedTestType
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.AutomatedTestType);
            set => fieldTracker.Set(FieldIdentifiers.AutomatedTestType, value);
        }

        public string AutomatedTestId
        {
            get => fieldTracker.GetOrDefault<string>(FieldIdentifiers.AutomatedTestId);
            set => fieldTracker.Set(FieldIdentifiers.AutomatedTestId, value);
        }

        public string AutomationStatus
        {
            get => fieldTracker.GetOrDefault(FieldIdentifiers.AutomationStatus, "");
            set => fieldTracker.Set(FieldIdentifiers.AutomationStatus, value);
        }

        public string TeamProject
        {
            get => fieldTracker.Get<string>(FieldIdentifiers.TeamProject);
            set => fieldTracker.Set(FieldIdentifiers.TeamProject, value);
        }

        public string Parameters
        {
            get => fieldTracker.GetOrDefault(FieldIdentifiers.Parameters, "");
            set => fieldTracker.Set(FieldIdentifiers.Parameters, value);
        }

        /// <summary>
        /// This exposes the tracker's live list. Items added or removed here are turned into
        /// relation patch operations by AddRelations on save.
        /// </summary>
        public List<ParsedWorkItemRelation> Relations => relations.Items;
        
        public DateTime ChangedDate => fieldTracker.Get<DateTime>(FieldIdentifiers.ChangedDate);

        public string History => fieldTracker.GetOrDefault<string>(FieldIdentifiers.History);

        public TestCase(WorkItem workItem, RelationTypes relationTypes)
        {
            this.relationTypes = relationTypes;
            Initialize(workItem);
        }

        /// <summary>
        /// A blank WorkItem has no Id, so the wrapper starts as new, and Save will create it.
        /// </summary>
        public TestCase(RelationTypes relationTypes) : this(new WorkItem(), relationTypes)
        {
        }

        /// <summary>
        /// Rebuilds every piece of tracked state from the given work item. After a save, earlier
        /// field edits, relation diffs and cached steps or data sources are therefore dropped in
        /// favor of the server's copy.
        /// </summary>
        private void Initialize(WorkItem newWorkItem)
        {
            workItem = newWorkItem;
            fieldTracker = new FieldTracker(newWorkItem.Fields);

            testBaseAccessor = new Lazy<ITestBase>(() =>
            {
                var testBase = new TestBaseHelper().Create();
                LoadSteps(testBase);
                return testBase;
            });

            localDataSourceAccessor = new Lazy<DataTable>(() =>
            {
                var localDataSource = new DataSet();
                localDataSource.Locale = CultureInfo.InvariantCulture;
                LoadLocalDataSource(localDataSource);
                // When the field is empty or has no tables, an empty table is added, so
                // LocalDataSource always returns a table.
                if (localDataSource.Tables.Count == 0)
                {
                    localDataSource.Tables.Add();
                }

                return localDataSource.Tables[0];
            });

            // Existing relations are parsed once here. The tracker later compares against this
            // baseline to find additions and removals.
            relations = new CollectionTracker<ParsedWorkItemRelation>(relationTypes.ParseRelations(workItem));
        }

        public void Save(WorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            // The call blocks on the HTTP request, and errors surface as the AggregateException
            // from Result. Flush steps and data source edits before calling this, because
            // Initialize discards them.
            var saved = IsNew ? Create(workItemTrackingClient, comment) : Update(workItemTrackingClient, comment);
            Initialize(saved);
        }

        private WorkItem Create(WorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            // For a new item the patch holds every field that has been set, plus relations and the
            // comment. TeamProject must be set beforehand, since it selects the project.
            var patchDocument = fieldTracker.GetPatchDocument();
            AddRelations(patchDocument);
            AddComment(comment, patchDocument);
            return workItemTrackingClient
                .CreateWorkItemAsync(
                    patchDocument:
                    patchDocument,
                    project: TeamProject,
                    type: "Test Case")
                .Result;
        }

        private WorkItem Update(WorkItemTrackingHttpClient workItemTrackingClient, string comment)
        {
            if (IsNew)
            {
                throw new InvalidOperationException("Newly created work item cannot be updated!");
            }

            var patchDocument = fieldTracker.GetPatchDocument();

            // This JSON Patch test operation makes the server reject the update if the stored
            // revision no longer equals the revision this wrapper was loaded with. That prevents
            // overwriting a concurrent change.
            patchDocument.Add(new JsonPatchOperation
            {
                Operation = Operation.Test,
                Path = "/rev",
                Value = workItem.Rev
            });

            AddRelations(patchDocument);
            AddComment(comment, patchDocument);

            return workItemTrackingClient
                .UpdateWorkItemAsync(
                    patchDocument: patchDocument,
                    id: workItem.Id.Value
                )
                .Result;
        }

        private void AddRelations(JsonPatchDocument patchDocument)
        {
            ParsedWorkItemRelation[] added, removed;
            // When the tracker reports no difference, no relation operations are added.
            if (!relations.CalculateDiff(out added, out removed))
            {
                return;
            }

            // Removals address each relation by its index, from the highest down, so an earlier
            // removal does not shift a later index.
            foreach (var change in added.Select(i => new { Item = i, Op = Operation.Add, Path = "/relations/-" })
                .Concat(removed.Select(i => (Item: i, Index: IndexOfRelation(i))).OrderByDescending(r => r.Index)
                    .Select(r => new { r.Item, Op = Operation.Remove, Path = "/relations/" + r.Index.ToString(CultureInfo.InvariantCulture) })))
            {
                // Additions are emitted before removals and append at "/relations/-". Because they
                // go to the end, they leave the indexes of already loaded relations intact. For
                // example, loaded relations [A, B, C] with A and C removed yield remove
                // /relations/2 and then remove /relations/0.
                patchDocument.Add(new JsonPatchOperation
                {
                    Operation = change.Op,
                    Path = change.Path,
                    Value = new
                    {
                        rel = change.Item.TypeReferenceName,
                        url = change.Item.WorkItemUrl ?? relationTypes.GetWorkItemUrl(change.Item.WorkItemId)
                    }
                });
            }
        }

        /// <summary>
        /// Finds the position of a relation in the loaded work item's relation list. It matches the
        /// relation type name exactly and the URL case-insensitively. First throws if no loaded
        /// relation matches.
        /// </summary>
        private int IndexOfRelation(ParsedWorkItemRelation relation)
        {
            var url = relation.WorkItemUrl ?? relationTypes.GetWorkItemUrl(relation.WorkItemId);
            return workItem.Relations
                .Select((r, index) => new { Relation = r, Index = index })
                .First(x => x.Relation.Rel == relation.TypeReferenceName
                            && string.Equals(x.Relation.Url, url, StringComparison.OrdinalIgnoreCase))
                .Index;
        }

        /// <summary>
        /// A non-empty comment is written into the System.History field of the same patch, so it is
        /// recorded with this revision. Null or empty comments add nothing.
        /// </summary>
        private static void AddComment(string comment, JsonPatchDocument patchDocument)
        {
            if (!string.IsNullOrEmpty(comment))
            {
                patchDocument.Add(new JsonPatchOperation
                {
                    Operation = Operation.Add,
                    Path = "/fields/System.History",
                    Value = comment,
                });
            }
        }

        /// <summary>
        /// Each call returns a new cache that is sized by the current revision number.
        /// </summary>
        public TestCaseRevisions GetRevisions(WorkItemTrackingHttpClient workItemTrackingClient)
        {
            return new TestCaseRevisions(workItem, workItemTrackingClient);
        }

        /// <summary>
        /// DTD processing is prohibited and no resolver is set. A document that contains a DTD
        /// therefore fails to parse instead of having entities resolved.
        /// </summary>
        private static XmlTextReader CreateSafeXmlTextReader(TextReader reader)
        {
            return new XmlTextReader(reader)
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
        }

        private void LoadLocalDataSource(DataSet localDataSource)
        {
            var xml = fieldTracker.GetOrDefault<string>(FieldIdentifiers.LocalDataSource);
            if (string.IsNullOrEmpty(xml))
            {
                return;
            }

            using (var reader = CreateSafeXmlTextReader(new StringReader(xml)))
            {
                // Whitespace-only nodes are dropped before ReadXml sees the document.
                reader.WhitespaceHandling = WhitespaceHandling.None;
                //skip xml declaration and doctype
                reader.MoveToContent();
                // ReadSchema builds the tables and column types from the inline schema that
                // FlushLocalDataSource writes.
                localDataSource.ReadXml(reader, XmlReadMode.ReadSchema);

                // If local data source has been modified, changes are not persisted
                localDataSource.AcceptChanges();
            }

        }

        public void FlushLocalDataSource()
        {
            var settings = new XmlWriterSettings
            {
                Indent = true
            };
            StringBuilder stringBuilder = new StringBuilder();

            using (var xmlWriter = XmlWriter.Create(stringBuilder, settings))
            {
                // Changes are accepted before writing. The XML then holds the current rows with no
                // pending-change markers, and WriteSchema keeps the structure for the next load.
                LocalDataSource.DataSet.AcceptChanges();
                LocalDataSource.DataSet.WriteXml(xmlWriter, XmlWriteMode.WriteSchema);
            }

            var xml = stringBuilder.ToString();

            fieldTracker.Set(FieldIdentifiers.LocalDataSource, xml);
        }

        private void LoadSteps(ITestBase testBase)
        {
            var stepsXml = fieldTracker.GetOrDefault<string>(FieldIdentifiers.Steps);
            // An empty attachment list is passed, so no step attachments are associated when the
            // steps are parsed.
            testBase.LoadActions(stepsXml, new List<TestAttachmentLink>());
        }

        public void FlushSteps()
        {
            // Reading Value forces the steps to load if they have not been read yet. The
            // regenerated XML then replaces the steps field, and it is sent on the next save.
            string xml = testBaseAccessor.Value.GenerateXmlFromActions();
            fieldTracker.Set(FieldIdentifiers.Steps, xml);
        }
    }
}
