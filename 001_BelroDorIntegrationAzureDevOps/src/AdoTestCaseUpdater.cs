/*
 * Turns Azure DevOps work items into test cases and writes test case changes back as JSON Patch
 * documents. InitializeTestCase builds a test case from a work item and hands it callbacks that
 * read parameter data and steps from its fields. SaveTestCase creates or updates the work item by
 * patching changed fields, relation changes and an optional history comment. It then rebuilds the
 * test case from the work item the server returns. Relation targets without a URL are resolved
 * here, either by fetching a work item or a pull request or by taking a hyperlink's identifier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Xml;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps
{
    public class AdoTestCaseUpdater
    {
        private readonly BelroDorTracer _tracer;
        private readonly SyncSettings _settings;

        public AdoTestCaseUpdater(BelroDorTracer tracer, SyncSettings settings)
        {
            _tracer = tracer;
            _settings = settings;
        }

        public TestCase InitializeTestCase(WorkItem newWorkItem, RelationTypes relationTypes)
        {
            var identifier = CreateIdentifierFromWorkItem(newWorkItem);
            // Relations are parsed once and copied into an array, so the test case holds a fixed
            // snapshot of the work item's links.
            var workItemRelations = new AdoRelationsParser(relationTypes, _tracer).ParseRelations(newWorkItem).ToArray();

            // LoadLocalDataSource and LoadSteps are passed as callbacks, so the test case can fill
            // a DataSet or a step reader from its own tracked field values.
            var testCase = new AdoTestCase(identifier, newWorkItem.Fields, workItemRelations, LoadLocalDataSource, LoadSteps);
            // The revision and the raw work item are kept in the field tracker alongside the work
            // item's fields.
            testCase.FieldTracker.Set("__adoRev", newWorkItem.Rev);
            testCase.FieldTracker.Set("__adoWorkItem", newWorkItem);

            return testCase;
        }

        private void LoadSteps(TestCase testCase, ITestBase testPlanReader)
        {
            var steps = testCase.FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Steps");
            // The steps XML may be null when the field is absent, and no attachment links are
            // supplied to the reader.
            testPlanReader.LoadActions(steps, new List<TestAttachmentLink>());
        }

        private void LoadLocalDataSource(TestCase testCase, DataSet localDataSource)
        {
            var localData = testCase.FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.LocalDataSource");
            // Values that are empty or whose first non-whitespace character is not '<' are treated
            // as having no parameter data and are skipped without a warning.
            if (string.IsNullOrEmpty(localData) || !localData.TrimStart().StartsWith("<")) return;
            try
            {
                ParseLocalDataSourceFromXml(localData, localDataSource);
            }
            catch (Exception ex)
            {
                // Any parse failure only produces a warning, so a malformed data source never
                // stops the test case from loading.
                _tracer.TraceWarning(Warnings.ParsingParameterData, @"Ignoring invalid parameter data retrieved from Azure DevOps.", ex);
            }
        }

        internal static void ParseLocalDataSourceFromXml(string localDataSourceXml, DataSet targetDataSet)
        {
            using (var reader = CreateSafeXmlTextReader(new System.IO.StringReader(localDataSourceXml)))
            {
                reader.WhitespaceHandling = WhitespaceHandling.None;
                // MoveToContent skips any XML declaration or comments, so ReadXml starts at the
                // root element.
                reader.MoveToContent();
                // ReadSchema applies the inline schema in the XML to create the tables and columns
                // before the rows are loaded.
                targetDataSet.ReadXml(reader, XmlReadMode.ReadSchema);
                // AcceptChanges marks the loaded rows as unchanged, so they are not reported as
                // pending edits afterwards.
                targetDataSet.AcceptChanges();
            }
        }

        static XmlTextReader CreateSafeXmlTextReader(System.IO.TextReader reader)
        {
            // With DTD processing prohibited, a document that contains a DTD throws instead of
            // being expanded. With a null resolver, no external resources are fetched.
            var safeReader = new XmlTextReader(reader)
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            return safeReader;
        }

        internal static TestCaseIdentifier CreateIdentifierFromWorkItem(WorkItem workItem)
        {
            // A work item without an Id has not been saved yet, so it gets a new identifier.
            return workItem.Id.HasValue 
                ? TestCaseIdentifier.CreateExistingFromNumericId(workItem.Id.Value)
                : TestCaseIdentifier.CreateNew();
        }

        public TestCase SaveTestCase(AdoTestCase testCase, string comment, IWorkItemTrackingHttpClient workItemTrackingClient, AdoWorkItemTypes workItemTypes, IGitHttpClient gitHttpClient, RelationTypes relationTypes)
        {
            var workItem = testCase.IsNew
                ? Create(testCase, workItemTrackingClient, comment, workItemTypes, gitHttpClient)
                : Update(testCase, workItemTrackingClient, comment, gitHttpClient);
            
            // The result is built from the work item the server returns, so it carries the new
            // revision, ID and relations instead of the submitted state.
            var resultTestCase = InitializeTestCase(workItem, relationTypes);
            return resultTestCase;
        }

        private WorkItem Create(TestCase testCase, IWorkItemTrackingHttpClient workItemTrackingClient, string comment, AdoWorkItemTypes workItemTypes, IGitHttpClient gitHttpClient)
        {
            var patchDocument = GetPatchDocument(testCase.FieldTracker);
            AddRelations(testCase, patchDocument, workItemTrackingClient, gitHttpClient);
            AddComment(comment, patchDocument);
            // A string in the custom field "__forcedWorkItemType" overrides the configured test
            // case type, and a null value falls back to workItemTypes.TestCase.
            var workItemType = testCase.GetCustomFieldValue<string>("__forcedWorkItemType") ?? workItemTypes.TestCase;
            return workItemTrackingClient.CreateWorkItem(patchDocument, testCase.ProjectKey, workItemType);
        }

        private WorkItem Update(AdoTestCase testCase, IWorkItemTrackingHttpClient workItemTrackingClient, string comment, IGitHttpClient gitHttpClient)
        {
            // This guard stops a test case that has no numeric ID from reaching
            // GetExistingNumericId below.
            if (testCase.IsNew)
            {
                throw new InvalidOperationException("Newly created work item cannot be updated!");
            }

            JsonPatchDocument patchDocument = GetPatchDocument(testCase.FieldTracker);
            // A JSON Patch "test" on /rev makes the server reject the whole patch if the work
            // item's revision has changed since it was loaded. This stops the update from
            // overwriting someone else's edit.
            patchDocument.Add(new JsonPatchOperation
                {Operation = Operation.Test, Path = @"/rev", Value = testCase.Revision});
            AddRelations(testCase, patchDocument, workItemTrackingClient, gitHttpClient);
            AddComment(comment, patchDocument);
            return workItemTrackingClient.UpdateWorkItem(patchDocument, testCase.Identifier.GetExistingNumericId());
        }

        public static JsonPatchDocument GetPatchDocument(TestCaseManagement.FieldTracker fieldTracker)
        {
            var patchDocument = new JsonPatchDocument();
            foreach (var update in fieldTracker.GetUpdates())
            {
                // Internal fields are kept out of the patch, so only real work item fields are
                // sent.
                if (FieldIdentifiers.IsInternalField(update.FieldId)) continue;

                patchDocument.Add(new JsonPatchOperation
                {
                    Operation = update.UpdateMode == FieldUpdateMode.Removed 
                        ? Operation.Replace 
                        : Operation.Add,
                    Path = "/fields/" + update.FieldId,
                    Value = update.Value
                });
            }
            return patchDocument;
        }

        private void AddRelations(TestCase testCase, JsonPatchDocument patchDocument, IWorkItemTrackingHttpClient workItemTrackingHttpClient, IGitHttpClient gitHttpClient)
        {
            ParsedWorkItemRelation[] addedRelations, removedRelations;
            // When the tracker reports no difference, nothing is added to the patch, and the
            // arrays are not used.
            var hasDiff = testCase.RelationTracker.CalculateDiff(out addedRelations, out removedRelations);
            if (!hasDiff)
            {
                return;
            }
            // Removals run from the highest index down, because each removal shifts the later
            // entries. For indexes 1 and 3, removing 3 first leaves index 1 valid. Removing 1
            // first would move the old 3 to index 2.
            foreach (var removedRelation in removedRelations.OrderByDescending(r => r.RelationIndex))
            {
                patchDocument.Add(new JsonPatchOperation
                {
                    Operation = Operation.Remove,
                    Path = string.Format("/relations/{0}", removedRelation.RelationIndex)
                });
            }
            foreach (var relation in addedRelations)
            {
                IDictionary<string, object> attributes = relation.Attributes;
                string url = relation.TargetUrl;
                // A relation that already has a target URL is sent with its own attributes.
                // Otherwise both the URL and the attributes come from the resolver.
                if (relation.TargetUrl == null)
                {
                    url = GetWorkItemRelationUrl(relation, testCase.Identifier, workItemTrackingHttpClient, gitHttpClient, out attributes);
                }

                patchDocument.Add(new JsonPatchOperation
                {
                    Operation = Operation.Add,
                    Path = @"/relations/-",
                    Value = new {rel = relation.TypeReferenceName, url, attributes }
                });
            }
        }

        public string GetWorkItemRelationUrl(ParsedWorkItemRelation relation, TestCaseIdentifier testCaseIdentifier, IWorkItemTrackingHttpClient workItemTrackingHttpClient, 
            IGitHttpClient gitHttpClient, out IDictionary<string, object> attributes)
        {
            // Artifact links support only the two pull request kinds. Any other artifact type name
            // throws NotSupportedException before the patch is sent.
            if (relation.TypeReferenceName == "ArtifactLink") // additional relation types have to be added manually
            {
                if ("Pull Request".Equals(relation.TypeName, StringComparison.InvariantCultureIgnoreCase))
                    return GetPullRequestUrl(relation, gitHttpClient, out attributes);

                if ("GitHub Pull Request".Equals(relation.TypeName, StringComparison.InvariantCultureIgnoreCase))
                    return GetGitHubPullRequestUrl(relation, testCaseIdentifier, gitHttpClient, out attributes);

                throw new NotSupportedException("Artifact link type not supported: " + relation.TypeName);
            }

            if ("Hyperlink".Equals(relation.TypeName, StringComparison.InvariantCultureIgnoreCase))
            {
                return GetHyperlinkUrl(relation, out attributes);
            }

            // Any remaining relation type is treated as a work item link, and the relation keeps
            // its own attributes.
            attributes = relation.Attributes;
            return GetWorkItemUrl(relation.TargetIdentifier, workItemTrackingHttpClient, relation.TargetType);
        }

        public string GetWorkItemUrl(WorkItemIdentifier workItemId, IWorkItemTrackingHttpClient workItemTrackingHttpClient, string targetTypeToCheck)
        {
            var relatedWorkItem = workItemTrackingHttpClient.GetWorkItem(workItemId.GetExistingNumericId());
            
            // When targetTypeToCheck is null, the type check is skipped and any work item type is
            // accepted.
            if (targetTypeToCheck != null)
            {
                var workItemType = relatedWorkItem.Fields["System.WorkItemType"]?.ToString();
                // The comparison ignores case, so a target type of "bug" matches a work item of
                // type "Bug". A missing type field gives null, which never matches.
                if (!targetTypeToCheck.Equals(workItemType, StringComparison.CurrentCultureIgnoreCase))
                {
                    throw new BelroDorException(ErrorCode.LinkedWorkItemHasDifferentType,
                        $"The type ('{workItemType}') of the linked work item (#{workItemId}) is different to the target type of the specified link ('{targetTypeToCheck}'). Please ensure that the linked work item has the correct type or remove the 'targetType' setting from the link specification.");
                }
            }

            return relatedWorkItem.Url;
        }

        private string GetPullRequestUrl(ParsedWorkItemRelation relation, IGitHttpClient gitHttpClient, out IDictionary<string, object> attributes)
        {
            try
            {
                attributes = new Dictionary<string, object>
                {
                    {"name", "Pull Request"},
                    {"comment", relation.Comment}
                };
                // The pull request's ArtifactId is used as the relation URL.
                return gitHttpClient.GetPullRequestById(relation.TargetIdentifier.GetExistingNumericId()).ArtifactId;
            }
            catch (Exception ex)
            {
                var flattenedEx = ex.FlattenAggregateException();
                throw new BelroDorException(ErrorCode.AdoUnableToFindPullRequest, $"Unable to find Pull Request #{relation.TargetIdentifier}. Error: '{flattenedEx.Message}'", ex);
            }
        }

        private string GetGitHubPullRequestUrl(ParsedWorkItemRelation relation, TestCaseIdentifier testCaseIdentifier, IGitHttpClient gitHttpClient, out IDictionary<string, object> attributes)
        {
            try
            {
                attributes = new Dictionary<string, object>
                {
                    {"name", "GitHub Pull Request"},
                    {"comment", relation.Comment}
                };
                var pullRequestId = relation.TargetIdentifier.GetExistingIdAsString();
                // A test case that has not been saved has no numeric ID yet, so null is passed for
                // it.
                return gitHttpClient.GetGitHubPullRequestInternalUrl(pullRequestId, _settings.RemoteProjectName, 
                    testCaseIdentifier.IsNew ? (int?)null : testCaseIdentifier.GetExistingNumericId());
            }
            catch (Exception ex)
            {
                var flattenedEx = ex.FlattenAggregateException();
                throw new BelroDorException(ErrorCode.AdoUnableToFindGitHubPullRequest, $"Unable to find Pull Request #{relation.TargetIdentifier}. Error: '{flattenedEx.Message}'", ex);
            }
        }

        private string GetHyperlinkUrl(ParsedWorkItemRelation relation, out IDictionary<string, object> attributes)
        {
            attributes = new Dictionary<string, object>
            {
                {"comment", relation.Comment}
            };
            // For hyperlinks, the target identifier string is itself the URL.
            return relation.TargetIdentifier.GetExistingIdAsString();
        }

        private void AddComment(string comment, JsonPatchDocument patchDocument)
        {
            if (!string.IsNullOrEmpty(comment))
            {
                const string historyFieldPath = "/fields/System.History";
                // If the field updates already include a System.History operation, that entry is
                // reused rather than adding a second one for the same path. Its value becomes the
                // comment and its operation is forced to Add.
                var historyOp = patchDocument.FirstOrDefault(op => op.Path == historyFieldPath);
                if (historyOp != null)
                {
                    historyOp.Operation = Operation.Add;
                    historyOp.Value = comment;
                }
                else
                {
                    patchDocument.Add(new JsonPatchOperation
                    {
                        Operation = Operation.Add,
                        Path = historyFieldPath,
                        Value = comment
                    });
                }
            }
        }
    }
}
