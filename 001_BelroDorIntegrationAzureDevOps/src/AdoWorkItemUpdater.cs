/*
 * Turns Azure DevOps work items fetched over the REST client into managed work items, and writes
 * managed work items back as JSON Patch documents. InitializeManagedWorkItem parses the relations
 * and the work item type, and hands LoadSteps and LoadLocalDataSource to the managed item as
 * callbacks for the steps and parameter XML. SaveWorkItem chooses Create or Update. Each builds
 * the patch from tracked field changes, then relation removals and additions, then the history
 * comment. The work item the server returns is fed back through InitializeManagedWorkItem.
 * Malformed steps or parameter XML either stops the run or, under a forced synchronization level,
 * is only traced as a warning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Xml;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Synchronization;
using BelroDor.Utils;
using BelroDor.Tracing;

namespace BelroDor.Integration.AzureDevOps
{
	/// <summary>
	/// Converts between local test case objects and Azure DevOps work item objects.
	/// </summary>
	public class AdoWorkItemUpdater
    {
		/// <summary>
		/// Traces the overwrite warnings and is passed to the relations parser.
		/// </summary>
		private readonly BelroDorTracer tracer;
		/// <summary>
		/// Supplies the force synchronization level checked for invalid XML and the remote project
		/// name sent for GitHub pull request links.
		/// </summary>
		private readonly BelroDorSettings settings;
		/// <summary>
		/// Its test case type name decides which loaded work items are flagged as test cases.
		/// </summary>
		private readonly AdoWorkItemTypes workItemTypes;

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public AdoWorkItemUpdater(
			BelroDorTracer _tracer,
			BelroDorSettings _settings,
			AdoWorkItemTypes _workItemTypes)
		{
			this.tracer = _tracer;
			this.settings = _settings;
			this.workItemTypes = _workItemTypes;
		}

		/// <summary>
		/// Builds the managed view of a fetched work item. The System.WorkItemType field must be
		/// loaded, or a BelroDorException is thrown.
		/// </summary>
		public ManagedWorkItem InitializeManagedWorkItem(ManagedWorkItemIdentifier id, WorkItem workItem, RelationTypes relationTypes)
		{
			// The relations are parsed and collected into an array right away, so parsing happens
			// here and not when they are later enumerated.
			var relations = new AdoRelationsParser(relationTypes, tracer)
				.ParseRelations(workItem)
				.ToArray();

			var workItemType = RestApi.WorkItemHelper.GetFieldValue<string>(workItem, "System.WorkItemType");
			if (string.IsNullOrEmpty(workItemType))
			{
				throw new BelroDorException(ErrorCode.AdoConversionMissingWorkItemType, $"The field '{"System.WorkItemType"}' was not loaded for work item #{id}.");
			}

			// The type counts as a test case only when its name equals the configured test case
			// type name, ignoring case. With the default name, 'test case' matches and 'Test
			// Suite' does not.
			var type = new ManagedWorkItemType(workItemType, workItemTypes.TestCase.Name.Equals(workItemType, StringComparison.OrdinalIgnoreCase));
			// The two loader methods are passed as delegates and are not invoked here.
			var managedWorkItem = new AdoManagedWorkItem(
				id,
				type,
				workItem.Fields,
				relations,
				LoadLocalDataSource,
				LoadSteps);
			// The server revision and the raw work item are kept in the field tracker next to the
			// fields.
			managedWorkItem.FieldTracker.Set("__adoRev", workItem.Rev);
			managedWorkItem.FieldTracker.Set("__adoWorkItem", workItem);
			return managedWorkItem;
		}

		/// <summary>
		/// Feeds the Steps field XML, or null when the field is absent, to the test base with an
		/// empty attachment list. Any exception from loading goes to HandleInvalidXmlData.
		/// </summary>
		private void LoadSteps(ManagedWorkItem testCase, ITestBase testBase)
		{
			var stepsString = testCase.FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.Steps", null);
			try
			{
				testBase.LoadActions(stepsString,
					new List<TestAttachmentLink>());
			}
			catch (Exception ex)
			{
				HandleInvalidXmlData(testCase, ex, WarningCode.AdoWorkItemImportInvalidStepsOverwrite, ErrorCode.AdoWorkItemImportInvalidSteps, "test steps");
			}
		}

		/// <summary>
		/// Decides whether malformed XML blocks synchronization. At WriteToOtherTool or a higher
		/// force level, the exception is only traced as a warning and the method returns. Otherwise
		/// it is rethrown inside a BelroDorException with the given error code.
		/// </summary>
		private void HandleInvalidXmlData(ManagedWorkItem testCase, Exception exception, WarningCode warningCode, ErrorCode errorCode, string fieldLabel)
		{
			if (this.settings.ForceSynchronizationLevel >= ForceSynchronizationLevel.WriteToOtherTool)
			{
				// when invoked with --force
				tracer.TraceWarning(warningCode,
					$"Overwriting invalid {fieldLabel} XML data retrieved from Azure DevOps for Test Case #{testCase.Identifier}, because synchronization was invoked with '--force'.",
					exception);
			}
			else
			{
				// invalid data -> we are blocked!
				throw new BelroDorException(errorCode,
					$"Invalid {fieldLabel} XML data received from Azure DevOps for Test Case #{testCase.Identifier}. " +
					$"Check the Test Case in Azure DevOps web portal and make a test change to {fieldLabel} to reset the data or invoke BelroDor with '--force' option to reset Test Case data based on the local test case.",
					exception);
			}
		}

		/// <summary>
		/// Loads the local data source from the TCM.LocalDataSource field of the work item.
		/// </summary>
		private void LoadLocalDataSource(ManagedWorkItem testCase, DataSet localDataSource)
		{
			var localDataSourceXml = testCase.FieldTracker.GetOrDefault<string>("Microsoft.VSTS.TCM.LocalDataSource", null);
			// Absent, empty or non-XML content leaves the data set untouched and raises no error.
			// Leading whitespace is ignored, so "  <x/>" is parsed while "abc" is skipped.
			if (string.IsNullOrEmpty(localDataSourceXml) || !localDataSourceXml.TrimStart().StartsWith("<"))
			{
				return;
			}

			try
			{
				ParseLocalDataSourceFromXml(localDataSourceXml, localDataSource);
			}
			catch (Exception ex)
			{
				HandleInvalidXmlData(testCase, ex, WarningCode.AdoWorkItemImportInvalidParametersOverwrite, ErrorCode.AdoWorkItemImportInvalidParameters, "parameters");
			}
		}

		/// <summary>
		/// Fills the target data set from XML that carries its own schema. Whitespace nodes are
		/// dropped, and MoveToContent places the reader on the root element before ReadXml.
		/// </summary>
		internal static void ParseLocalDataSourceFromXml(string localDataSourceXml, DataSet targetDataSet)
		{
			using (var xtr = CreateSafeXmlTextReader(new StringReader(localDataSourceXml)))
			{
				xtr.WhitespaceHandling = WhitespaceHandling.None;
				xtr.MoveToContent();

				// to accept all datatypes, we use schema from the XML (e.g. type="xsd:double")
				targetDataSet.ReadXml(xtr, XmlReadMode.ReadSchema);
				// Marks the loaded rows as unchanged, so they do not count as pending changes in
				// the data set.
				targetDataSet.AcceptChanges();
			}
		}

		/// <summary>
		/// A document containing a DTD makes reading throw instead of being processed, and with no
		/// resolver no external resource is fetched.
		/// </summary>
		private static XmlTextReader CreateSafeXmlTextReader(TextReader reader)
		{
			return new XmlTextReader(reader)
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null
			};
		}

		/// <summary>
		/// Picks the identifier kind from the type: test cases get a TestCaseIdentifier and all
		/// others a generic one. A work item without an Id yields a new, unsaved identifier of that
		/// kind.
		/// </summary>
		internal static ManagedWorkItemIdentifier CreateIdentifierFromWorkItem(WorkItem workItem, ManagedWorkItemType type)
		{
			if (!type.IsTestCase)
			{
				return workItem.Id.HasValue
					? GenericManagedWorkItemIdentifier.CreateExistingFromNumericId(workItem.Id.Value)
					: GenericManagedWorkItemIdentifier.CreateNew();
			}

			return workItem.Id.HasValue
				? TestCaseIdentifier.CreateExistingFromNumericId(workItem.Id.Value)
				: TestCaseIdentifier.CreateNew();
		}

		/// <summary>
		/// Writes the managed item to the server and returns a new managed item built from the work
		/// item in the server's response.
		/// </summary>
		public ManagedWorkItem SaveWorkItem(AdoManagedWorkItem managedWorkItem, string comment, IWorkItemTrackingHttpClient workItemTrackingClient, AdoWorkItemTypes workItemTypes, IGitHttpClient gitHttpClient, RelationTypes relationTypes)
		{
			WorkItem workItem;
			ManagedWorkItemIdentifier id;

			if (managedWorkItem.IsNew)
			{
				workItem = Create(managedWorkItem, workItemTrackingClient, comment, workItemTypes, gitHttpClient);
				// A new item has no identifier until the server assigns an Id, so the identifier
				// is derived from the created work item.
				id = CreateIdentifierFromWorkItem(workItem, managedWorkItem.Type);
			}
			else
			{
				id = managedWorkItem.Identifier;
				workItem = Update(managedWorkItem, workItemTrackingClient, comment, gitHttpClient);
			}

			return InitializeManagedWorkItem(id, workItem, relationTypes);
		}

		/// <summary>
		/// The patch order is field changes, then relations, then the comment. AddComment needs the
		/// field operations to be present already so it can overwrite a System.History operation.
		/// </summary>
		private WorkItem Create(ManagedWorkItem workItem, IWorkItemTrackingHttpClient workItemTrackingClient, string comment, AdoWorkItemTypes workItemTypes, IGitHttpClient gitHttpClient)
		{
			// Get modified dataFields as JsonPatchDocument
			var patchDocument = GetPatchDocument(workItem.FieldTracker);

			AddRelations(workItem, patchDocument, workItemTrackingClient, gitHttpClient);
			AddComment(comment, patchDocument);

			// Create
			return workItemTrackingClient.CreateWorkItem(patchDocument, workItem.ProjectKey, workItem.Type.Name);
		}

		/// <summary>
		/// Throws InvalidOperationException for an unsaved item, because the update call addresses
		/// the item by its existing numeric id.
		/// </summary>
		private WorkItem Update(AdoManagedWorkItem workItem, IWorkItemTrackingHttpClient workItemTrackingClient, string comment, IGitHttpClient gitHttpClient)
		{
			if (workItem.IsNew)
			{
				throw new InvalidOperationException("Newly created work item cannot be updated!");
			}

			// Get modified dataFields as JsonPatchDocument
			var patchDocument = GetPatchDocument(workItem.FieldTracker);

			// always provide revision number to detect collisions
			patchDocument.Add(new JsonPatchOperation
			{
				Operation = Operation.Test,
				Path = "/rev",
				Value = workItem.Revision,
			});

			// The relation operations come after the revision test. Under JSON Patch a failed test
			// rejects the whole document, so no relation changes on a revision mismatch.
			AddRelations(workItem, patchDocument, workItemTrackingClient, gitHttpClient);
			AddComment(comment, patchDocument);

			// Update
			return workItemTrackingClient.UpdateWorkItem(patchDocument,
			 	workItem.Identifier.GetExistingNumericId());
		}

		/// <summary>
		/// Turns each tracked update into one field operation and skips internal fields. A Remove
		/// update becomes a Replace carrying the update's value. Every other mode becomes Add,
		/// which in JSON Patch sets the field whether or not it exists.
		/// </summary>
		public static JsonPatchDocument GetPatchDocument(FieldTracker fieldTracker)
		{
			var patchDocument = new JsonPatchDocument();

			// Add all modified dataFields to the patch document
			foreach (var fieldUpdate in fieldTracker.GetUpdates())
			{
				if (!FieldIdentifiers.IsInternalField(fieldUpdate.FieldId))
				{
					patchDocument.Add(
						new JsonPatchOperation
						{
							Operation = fieldUpdate.UpdateMode == FieldUpdateMode.Remove
								? Operation.Replace
								: Operation.Add, // this replaces the values or adds a new ones
							Path = "/fields/" + fieldUpdate.FieldId,
							Value = fieldUpdate.Value
						});
				}
			}
			return patchDocument;
		}

		/// <summary>
		/// Removals are added before additions and address relations by their index in the fetched
		/// item; the server applies them in order, so they go from the highest index down and an
		/// earlier removal does not shift a later index.
		/// </summary>
		private void AddRelations(ManagedWorkItem workItem, JsonPatchDocument patchDocument, IWorkItemTrackingHttpClient workItemTrackingHttpClient, IGitHttpClient gitHttpClient)
		{
			if (!workItem.RelationTracker.CalculateDiff(out var added, out var removed))
			{
				return;
			}

			foreach (var relation in removed.OrderByDescending(r => r.RelationIndex))
			{
				patchDocument.Add(
					new JsonPatchOperation
					{
						Operation = Operation.Remove,
						Path = $"/relations/{relation.RelationIndex}"
					});
			}

			foreach (var addedRelation in added)
			{
				var attributes = addedRelation.Attributes;
				var targetUrl = addedRelation.TargetUrl;
				// A relation without a target URL has the URL resolved from its kind, and the
				// resolver also supplies the attributes. A relation that has a URL keeps its own
				// attributes.
				if (addedRelation.TargetUrl == null)
				{
					targetUrl = GetWorkItemRelationUrl(addedRelation, workItem.Identifier, workItemTrackingHttpClient, gitHttpClient, out attributes);
				}

				// The '-' path appends to the end of the relations array, so additions never
				// depend on indices.
				patchDocument.Add(
					new JsonPatchOperation
					{
						Operation = Operation.Add,
						Path = "/relations/-",
						Value = new
						{
							rel = addedRelation.TypeReferenceName,
							url = targetUrl,
							attributes
						}
					});
			}
		}

		/// <summary>
		/// Dispatches on the relation kind, matching names ignoring case. ArtifactLink relations
		/// must be Pull Request or GitHub Pull Request, or NotSupportedException is thrown.
		/// Hyperlinks use their identifier string as the URL, and any other relation is treated as
		/// a work item link.
		/// </summary>
		public string GetWorkItemRelationUrl(ParsedWorkItemRelation relation, ManagedWorkItemIdentifier workItemId, IWorkItemTrackingHttpClient workItemTrackingHttpClient, IGitHttpClient gitHttpClient, out IDictionary<string, object> attributes)
		{
			if (relation.TypeReferenceName == "ArtifactLink")
			{
				if ("Pull Request".Equals(relation.TypeName, StringComparison.InvariantCultureIgnoreCase))
				{
					return GetPullRequestUrl(relation, gitHttpClient, out attributes);
				}
				else if ("GitHub Pull Request".Equals(relation.TypeName, StringComparison.InvariantCultureIgnoreCase))
				{
					return GetGitHubPullRequestUrl(relation, workItemId, gitHttpClient, out attributes);
				}
				else
				{
					throw new NotSupportedException("Artifact link type not supported: " + relation.TypeName);
				}
			}

			if ("Hyperlink".Equals(relation.TypeName, StringComparison.InvariantCultureIgnoreCase))
			{
				return GetHyperlinkUrl(relation, out attributes);
			}

			// Work item links keep the relation's attributes and get their URL by fetching the
			// target item.
			attributes = relation.Attributes;
			return GetWorkItemUrl(relation.TargetIdentifier, workItemTrackingHttpClient, relation.TargetType);
		}

		/// <summary>
		/// Fetches the linked work item by its numeric id. When a target type is given, it must
		/// equal the fetched item's System.WorkItemType ignoring case, or a BelroDorException is
		/// thrown.
		/// </summary>
		public string GetWorkItemUrl(WorkItemIdentifier workItemId, IWorkItemTrackingHttpClient workItemTrackingHttpClient, string targetTypeToCheck)
		{
			var linkedItem = workItemTrackingHttpClient.GetWorkItem(workItemId.GetExistingNumericId(), WorkItemExpand.None);

			// check type of the linked item
			if (targetTypeToCheck != null)
			{
				var actualTargetType = linkedItem.Fields["System.WorkItemType"]?.ToString();
				if (!targetTypeToCheck.Equals(actualTargetType, StringComparison.CurrentCultureIgnoreCase))
				{
					throw new BelroDorException(ErrorCode.SyncRelationWithInvalidWorkItemTypeFound,
						$"The type ('{actualTargetType}') of the linked work item (#{workItemId}) is different to the target type of the specified link ('{targetTypeToCheck}'). " +
						$"Please ensure that the linked work item has the correct type or remove the 'targetType' setting from the link specification.");
				}
			}

			return linkedItem.Url;
		}

		/// <summary>
		/// The attributes are set before the lookup. The URL returned is the pull request's
		/// ArtifactId. A lookup failure is rethrown with the pull request error code, and its
		/// message is taken from the flattened aggregate exception.
		/// </summary>
		private string GetPullRequestUrl(ParsedWorkItemRelation relation, IGitHttpClient gitHttpClient, out IDictionary<string, object> attributes)
		{
			try
			{
				attributes = new Dictionary<string, object>
				{
					["name"] = "Pull Request",
					["comment"] = relation.Comment
				};

				return gitHttpClient.GetPullRequestById(relation.TargetIdentifier.GetExistingNumericId()).ArtifactId;

			}
			catch (Exception ex)
			{
				var exception = ex.FlattenAggregateException();
				throw new BelroDorException(
					ErrorCode.AdoInvalidPullRequestReference,
					$"Unable to find Pull Request #{relation.TargetIdentifier}. Error: '{exception.Message}'", ex);
			}
		}

		private string GetGitHubPullRequestUrl(ParsedWorkItemRelation relation, ManagedWorkItemIdentifier workItemId, IGitHttpClient gitHttpClient, out IDictionary<string, object> attributes)
		{
			try
			{
				attributes = new Dictionary<string, object>
				{
					["name"] = "GitHub Pull Request",
					["comment"] = relation.Comment
				};
				// For GitHub pull requests the identifier holds a URL string, not a number.
				var pullRequestUrl = relation.TargetIdentifier.GetExistingIdAsString();

				return gitHttpClient.GetGitHubPullRequestInternalUrl(
					pullRequestUrl,
					this.settings.RemoteProjectName,
					workItemId.IsNew ? (int?)null : workItemId.GetExistingNumericId());
			}
			catch (Exception ex)
			{
				var exception = ex.FlattenAggregateException();
				throw new BelroDorException(
					ErrorCode.AdoInvalidGitHubPullRequestReference,
					$"Unable to find Pull Request #{relation.TargetIdentifier}. Error: '{exception.Message}'", ex);
			}
		}

		/// <summary>
		/// Hyperlinks need no lookup: the identifier string is the URL, and only the comment goes
		/// into the attributes.
		/// </summary>
		private string GetHyperlinkUrl(ParsedWorkItemRelation relation, out IDictionary<string, object> attributes)
		{
			attributes = new Dictionary<string, object>
			{
				["comment"] = relation.Comment
			};
			return relation.TargetIdentifier.GetExistingIdAsString();
		}

		/// <summary>
		/// Sets the comment as the System.History value. A null or empty comment adds nothing.
		/// </summary>
		private void AddComment(string comment, JsonPatchDocument patchDocument)
		{
			if (!string.IsNullOrEmpty(comment))
			{
				var historyFieldPath = "/fields/System.History";
				// if there is already an update of the same field, update the existing JsonPatchOperation instead
				var existingOp = patchDocument.FirstOrDefault(op => op.Path == historyFieldPath);
				// A tracked field change may already target System.History. In that case its
				// operation is reused, so the patch holds one operation for that path and the
				// comment replaces the tracked value.
				if (existingOp != null)
				{
					existingOp.Operation = Operation.Add; // add = create/replace
					existingOp.Value = comment;
				}
				else
				{
					patchDocument.Add(
						new JsonPatchOperation
						{
							Operation = Operation.Add, // add = create/replace
							Path = historyFieldPath,
							Value = comment
						});
				}
			}
		}
	}
}
