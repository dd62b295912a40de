/*
 * Implements IIntegrationServices over the work item tracking and Git HTTP clients that come from
 * an IAdoConnection. It finds test case IDs with WIQL, loads server work items into managed or
 * generic models, and saves managed items through AdoWorkItemUpdater. Each save's history comment
 * can embed a "BelroDor-Source-Version:" hash marker, and GetManagedWorkItemChangeInfo reads
 * revisions newest first to parse those markers back. Relation types and the project's field list
 * are fetched lazily on first use and then cached. Field lookups classify each field as
 * synchronizable, custom or read-only according to settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using BelroDor.Analyzing;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Integration.WorkItemManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Configuration;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps
{
    /// <summary>
    /// Work-tracking service integration; web client failures arrive as AggregateException wrapping
    /// VssException and are rethrown as BelroDor exceptions.
    /// </summary>
    public class AdoIntegrationServices : IIntegrationServices
    {
        /// <summary>
        /// Default link name returned by GetTestsRelationName when configuration leaves
        /// TestsRelationName null.
        /// </summary>
        public const string TestsRelationReferenceName = "Microsoft.VSTS.Common.TestedBy-Reverse";
        public const string RelatedRelationReferenceName = "System.LinkTypes.Related";

        /// <summary>
        /// ReplaceSuffix swaps these two endings to derive the opposite direction of a link type.
        /// </summary>
        private const string ForwardSuffix = "-Forward";
        private const string ReverseSuffix = "-Reverse";

        private readonly BelroDorTracer _tracer;
        private readonly IWorkItemTrackingHttpClient _workItemTrackingHttpClient;
        private readonly IGitHttpClient _gitHttpClient;
        private readonly ISyncHashCalculator _syncHashCalculator;
        private readonly AdoWorkItemTypes _workItemTypes;
        private readonly AdoWorkItemUpdater _workItemUpdater;
        private readonly BelroDorSettings _settings;
        /// <summary>
        /// Filled only when QueryFieldInformation misses the standard list, then reused for the
        /// lifetime of this object.
        /// </summary>
        private readonly Lazy<List<WorkItemField2>> _fields;
        /// <summary>
        /// Resolved through the connection the first time RelationTypes is read, which
        /// GetManagedWorkItem, SaveManagedWorkItem and ToGenericWorkItem all do.
        /// </summary>
        private readonly Lazy<RelationTypes> _relationTypes;

        public RelationTypes RelationTypes => _relationTypes.Value;

        public IWorkItemTrackingHttpClient WorkItemTrackingHttpClient => _workItemTrackingHttpClient;

        public AdoIntegrationServices(IAdoConnection adoConnection, ISyncHashCalculator syncHashCalculator, BelroDorTracer tracer, AdoWorkItemTypes workItemTypes, AdoWorkItemUpdater workItemUpdater, BelroDorSettings settings)
        {
            _syncHashCalculator = syncHashCalculator;
            _tracer = tracer;
            _workItemTypes = workItemTypes;
            _workItemUpdater = workItemUpdater;
            _settings = settings;

            // Relation types and fields are deferred, so construction requests neither of them,
            // while the two HTTP clients are taken at once.
            _relationTypes = new Lazy<RelationTypes>(adoConnection.GetRelationTypes);
            _workItemTrackingHttpClient = adoConnection.GetWorkItemTrackingHttpClient();
            _gitHttpClient = adoConnection.GetGitHttpClient();

            // The lambda captures settings and reads RemoteProjectName only when the list is first
            // evaluated.
            _fields = new Lazy<List<WorkItemField2>>(() => _workItemTrackingHttpClient.GetWorkItemFields(settings.RemoteProjectName));
        }

        public void OnAuthenticated(IRemoteConnection remoteConnection) { }

        public ManagedWorkItemType GetTestCaseWorkItemType()
        {
            return _workItemTypes.TestCase;
        }

        /// <summary>
        /// Being an iterator, this sends no query until first enumerated, so a failed query throws
        /// during enumeration, not at the call.
        /// </summary>
        public IEnumerable<TestCaseIdentifier> GetTestCases(bool includeDeleted = false, string? tagFilter = null)
        {
            // @project is a WIQL macro that the server resolves against the project passed to
            // QueryByWiql.
            var queryString = "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] = @project AND [System.WorkItemType] = '" + _workItemTypes.TestCase.Name + "'";
            if (!includeDeleted)
                queryString += " AND [System.Tags] Not Contains 'belrodor:removed'";
            if (tagFilter != null)
                queryString += " AND [System.Tags] Contains '" + tagFilter.Replace("'", "''") + "'";

            WorkItemQueryResult queryResult;
            try
            {
                queryResult = _workItemTrackingHttpClient.QueryByWiql(new Wiql
                {
                    Query = queryString,
                }, _settings.RemoteProjectName);
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                throw new BelroDorIntegrationException(ErrorCode.QueryFetchFailed, ae);
            }

            foreach (var workItemReference in queryResult.WorkItems)
            {
                // Only numeric IDs are wrapped here, and no fields are loaded.
                yield return TestCaseIdentifier.CreateExistingFromNumericId(workItemReference.Id);
            }
        }

        /// <summary>
        /// Picks a test case identifier or a generic one by IsTestCase and returns an unsaved item
        /// bound to the configured project, with the other four constructor arguments null.
        /// </summary>
        public ManagedWorkItem InitializeNewManagedWorkItem(ManagedWorkItemType workItemType)
        {
            ManagedWorkItemIdentifier workItemId;
            if (!workItemType.IsTestCase)
            {
                workItemId = GenericManagedWorkItemIdentifier.CreateNew();
            }
            else
            {
                workItemId = TestCaseIdentifier.CreateNew();
            }

            return new AdoManagedWorkItem(workItemId, workItemType, null, null, null, null)
            {
                ProjectKey = _settings.RemoteProjectName
            };
        }

        /// <summary>
        /// Loads the item with WorkItemExpand.All, so fields and relations are both present for the
        /// updater to map. Any VssException-bearing failure is reported as WorkItemDoesNotExist.
        /// </summary>
        public ManagedWorkItem GetManagedWorkItem(ManagedWorkItemIdentifier id, ManagedWorkItemType workItemType)
        {
            try
            {
                var adoWorkItem = _workItemTrackingHttpClient.GetWorkItem(id.GetExistingNumericId(), WorkItemExpand.All);
                return _workItemUpdater.InitializeManagedWorkItem(id, adoWorkItem, RelationTypes);
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                throw new BelroDorIntegrationException(ErrorCode.WorkItemDoesNotExist, ae);
            }
        }

        /// <summary>
        /// After the server save, UpdateTo copies the result into the caller's object, so the
        /// argument and the returned item both reflect the saved state.
        /// </summary>
        public ManagedWorkItem SaveManagedWorkItem(ManagedWorkItem workItem, string transactionComment)
        {
            // The comment is built outside the try, so errors from building it are not translated.
            var comment = GetSaveComment(workItem, transactionComment);

            try
            {
                var updatedWorkItem = _workItemUpdater.SaveWorkItem((AdoManagedWorkItem)workItem, comment, _workItemTrackingHttpClient, _workItemTypes, _gitHttpClient, RelationTypes);
                workItem.UpdateTo(updatedWorkItem);
                return updatedWorkItem;
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is TestPatchOperationFailedException && e.Message.Contains("/rev")))
            {
                throw new ManagedWorkItemAlreadyUpdatedOnServerException(ae);
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                // Inner messages are joined with a comma: two errors "A" and "B" give "A, B".
                var exceptionMessages = string.Join(", ", ae.InnerExceptions.Select(e => e.Message));
                throw new BelroDorIntegrationException(
                    ErrorCode.WorkItemNotSaved,
                    $"The {workItem.Type} is invalid and cannot be saved. Please check if the local test case '{workItem.Title}' and the modified {workItem.Type} state contains valid Azure DevOps field values. Errors: {exceptionMessages}",
                    ae);
            }
        }

        /// <summary>
        /// Joins up to three parts with "&lt;br/&gt;" and a newline: a History value set on the
        /// item, the transaction comment, and a source-version marker from the tracked hash.
        /// History "h", comment "c" and hash text "x" give
        /// "h&lt;br/&gt;\nc&lt;br/&gt;\nBelroDor-Source-Version:x". Returns null rather than an
        /// empty string when none of the three exists.
        /// </summary>
        private string? GetSaveComment(ManagedWorkItem workItem, string? comment)
        {
            var builder = new StringBuilder();
            if (workItem.HasCustomValueSet(AdoFieldIdentifiers.History))
            {
                builder.Append(workItem.GetCustomFieldValue<string>(AdoFieldIdentifiers.History));
            }
            if (comment != null)
            {
                // The separator is added only when an earlier part exists, so no comment starts
                // with a break.
                if (builder.Length > 0)
                {
                    builder.Append("<br/>" + Environment.NewLine);
                }
                builder.Append(comment);
            }

            // This marker text must stay in step with the regex in GetManagedWorkItemChangeInfo,
            // which parses it back out of revision history.
            var sourceHash = workItem.FieldTracker.GetOrDefault<ScenarioSyncHash>("__testCaseSourceHash");
            if (sourceHash != null)
            {
                if (builder.Length > 0)
                {
                    builder.Append("<br/>" + Environment.NewLine);
                }
                builder.Append("BelroDor-Source-Version:");
                builder.Append(sourceHash.GetTrackableHashRepresentation());
            }

            if (builder.Length == 0)
                return null;

            return builder.ToString();
        }

        /// <summary>
        /// Walks revisions newest first looking for history comments that carry the marker. Returns
        /// the newest marked change, with PreviousChange set to the next older marked one. Returns
        /// null for new items or when no revision carries a marker.
        /// </summary>
        public ManagedWorkItemChangeInfo? GetManagedWorkItemChangeInfo(ManagedWorkItem workItem, IKeywordParser keywordParser)
        {
            ManagedWorkItemChangeInfo? lastChange = null;
            if (!workItem.Identifier.IsNew)
            {
                // The hash may contain commas, digits, letters, dots, hyphens and underscores, and
                // the match ends at the first other character.
                var syncHashRegex = new Regex(@"BelroDor-Source-Version:(?<hash>[,\da-zA-Z\.\-_]+)");

                // An unset Revision becomes 0 through GetValueOrDefault.
                AdoTestCaseRevisions GetWorkItemRevisions(AdoManagedWorkItem adoWorkItem)
                    => new AdoTestCaseRevisions(adoWorkItem.Identifier, adoWorkItem.Revision.GetValueOrDefault(), _workItemTrackingHttpClient);

                // The cast requires an AdoManagedWorkItem and throws InvalidCastException for any
                // other subtype.
                var revisions = GetWorkItemRevisions((AdoManagedWorkItem)workItem);
                var lastChangeBelroDor = true;
                // Example, newest first: marker, manual edit, marker gives a latest change marked
                // as by BelroDor and a previous change marked as not, since the manual edit sat
                // between them.
                foreach (var update in revisions.GetUpdatesReverse())
                {
                    var historyComment = update.HistoryComment;
                    if (historyComment != null)
                    {
                        var syncHashMatch = syncHashRegex.Match(historyComment);
                        if (syncHashMatch.Success)
                        {
                            var hash = _syncHashCalculator.Parse(syncHashMatch.Groups["hash"].Value);
                            var newChange = new ManagedWorkItemChangeInfo
                            {
                                LastChangedAt = workItem.GetCustomFieldValue<DateTime>(AdoFieldIdentifiers.ChangedDate),
                                SourceHash = hash,
                                LastChangedByBelroDor = lastChangeBelroDor,
                            };
                            // The loop stops at the second marker, so at most two changes are ever
                            // linked.
                            if (lastChange != null)
                            {
                                lastChange.PreviousChange = newChange;
                                break;
                            }
                            lastChange = newChange;
                            // Reset so that the next older marker counts as BelroDor's unless an
                            // unmarked revision lies between them.
                            lastChangeBelroDor = true;
                            continue;
                        }
                    }
                    // Any revision without a marker marks the next older marked change as not last
                    // changed by BelroDor.
                    lastChangeBelroDor = false;
                }
            }
            return lastChange;
        }


        /// <summary>
        /// Lists the server's relation types and derives each reverse name by swapping suffixes.
        /// Names ending in neither -Forward nor -Reverse get a null reverse name.
        /// </summary>
        public RelationType[] GetRelationTypes()
        {
            try
            {
                return _workItemTrackingHttpClient.GetRelationTypes().Select(rt => new RelationType
                {
                    Name = rt.Name,
                    ReferenceName = rt.ReferenceName,
                    ReverseReferenceName = ReplaceSuffix(rt.ReferenceName),
                }).ToArray();
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                throw new BelroDorIntegrationException(ErrorCode.RelationTypesNotFound, "Unable to retrieve relation types.", ae);
            }
        }

        public string GetTestsRelationName()
        {
            // A configured name wins when it is not null; otherwise the tested-by reverse
            // reference name is used.
            return _settings.Configuration.Remote.AzureDevOps.TestsRelationName ?? TestsRelationReferenceName;
        }

        public string GetRelatedRelationName()
        {
            return _settings.Configuration.Remote.AzureDevOps.RelatedRelationName ?? RelatedRelationReferenceName;
        }

        /// <summary>
        /// Server fields that QueryFieldInformation marks read-only by default; Title and the
        /// automation fields can be released by settings.
        /// </summary>
        internal static readonly string[] RestrictedFieldIdentifiers = {
            AdoFieldIdentifiers.WorkItemType,
            AdoFieldIdentifiers.Revision,
            AdoFieldIdentifiers.CreatedDate,
            AdoFieldIdentifiers.ChangedDate,
            AdoFieldIdentifiers.TeamProject,
            AdoFieldIdentifiers.Title,
            AdoFieldIdentifiers.Tags,
            AdoFieldIdentifiers.Steps,
            AdoFieldIdentifiers.LocalDataSource,
            AdoFieldIdentifiers.Parameters,
            AdoFieldIdentifiers.AutomatedTestName,
            AdoFieldIdentifiers.AutomatedTestStorage,
            AdoFieldIdentifiers.AutomatedTestType,
            AdoFieldIdentifiers.AutomatedTestId,
            AdoFieldIdentifiers.AutomationStatus,
        };

        /// <summary>
        /// Subset of the restricted list that stays read-only only while automation synchronization
        /// is enabled.
        /// </summary>
        internal static readonly string[] AutomationFieldIdentifiers = {
            AdoFieldIdentifiers.AutomatedTestName,
            AdoFieldIdentifiers.AutomatedTestStorage,
            AdoFieldIdentifiers.AutomatedTestType,
            AdoFieldIdentifiers.AutomatedTestId,
            AdoFieldIdentifiers.AutomationStatus,
        };

        /// <summary>
        /// Checks the standard list first, by reference name or display name ignoring case, then
        /// the project's fields, and returns null when neither knows the name. For example,
        /// "system.title" misses the standard list and matches System.Title. It is ReadOnly unless
        /// DoNotSynchronizeTitle is enabled, in which case it becomes Custom.
        /// </summary>
        public FieldInformation? QueryFieldInformation(string fieldIdOrName)
        {
            var standardField = StandardFieldIdentifiers.FirstOrDefault(f => f.FieldIdentifier.Equals(fieldIdOrName, StringComparison.InvariantCultureIgnoreCase) || f.FieldName.Equals(fieldIdOrName, StringComparison.OrdinalIgnoreCase));
            if (standardField != null)
            {
                return standardField;
            }

            var field = _fields.Value.FirstOrDefault(f => f.ReferenceName.Equals(fieldIdOrName, StringComparison.InvariantCultureIgnoreCase) || f.Name.Equals(fieldIdOrName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                return null;
            }
            // The test uses the server's ReferenceName, not the caller's text, so case-insensitive
            // input still matches here.
            bool restricted = RestrictedFieldIdentifiers.Contains(field.ReferenceName);
            if (restricted && field.ReferenceName == AdoFieldIdentifiers.Title &&
                _settings.Configuration.Customizations.DoNotSynchronizeTitle.Enabled)
            {
                restricted = false;
            }
            // For example, AutomatedTestName becomes Custom when automation synchronization is
            // disabled.
            if (restricted &&
                AutomationFieldIdentifiers.Contains(field.ReferenceName) &&
                !_settings.Configuration.Synchronization.Automation.Enabled)
            {
                restricted = false;
            }
            return new FieldInformation(
                field.ReferenceName,
                field.Name,
                restricted ? FieldType.ReadOnly : FieldType.Custom);
        }

        /// <summary>
        /// These nine fields are returned as Synchronizable before the server list is consulted, so
        /// looking them up never triggers its fetch.
        /// </summary>
        internal static readonly FieldInformation[] StandardFieldIdentifiers =
        {
            new FieldInformation(AdoFieldIdentifiers.AssignedTo, "Assigned To", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.State, "State", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.Reason, "Reason", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.AreaPath, "Area Path", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.IterationPath, "Iteration Path", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.Priority, "Priority", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.History, "Discussion", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.Description, "Description", FieldType.Synchronizable),
            new FieldInformation(AdoFieldIdentifiers.AcceptanceCriteria, "Acceptance Criteria", FieldType.Synchronizable),
        };

        /// <summary>
        /// "Microsoft.VSTS.Common.TestedBy-Reverse" becomes
        /// "Microsoft.VSTS.Common.TestedBy-Forward", while "System.LinkTypes.Related" has neither
        /// suffix and yields null.
        /// </summary>
        internal static string? ReplaceSuffix(string referenceName)
        {
            if (referenceName.EndsWith(ForwardSuffix))
                return referenceName.Substring(0, referenceName.Length - ForwardSuffix.Length) + ReverseSuffix;
            else if (referenceName.EndsWith(ReverseSuffix))
                return referenceName.Substring(0, referenceName.Length - ReverseSuffix.Length) + ForwardSuffix;
            else
                return null;
        }

        /// <summary>
        /// Title and type fall back to empty strings when their values are null, and all server
        /// fields pass through as they are. Tags are split on semicolons and spaces with empty
        /// pieces dropped, so "a; b" gives a and b.
        /// </summary>
        internal GenericWorkItem ToGenericWorkItem(WorkItem adoWorkItem)
        {
            object? tagsObj = null;
            adoWorkItem.Fields.TryGetValue(AdoFieldIdentifiers.Tags, out tagsObj);

            return new GenericWorkItem(
                GenericWorkItemIdentifier.CreateExistingFromNumericId(adoWorkItem.Id!.Value),
                adoWorkItem.Fields[AdoFieldIdentifiers.Title]?.ToString() ?? string.Empty,
                adoWorkItem.Fields[AdoFieldIdentifiers.WorkItemType]?.ToString() ?? string.Empty,
                adoWorkItem.Fields,
                GetReferencedWorkItems(),
                tagsObj?.ToString()?.Split([';', ' '], StringSplitOptions.RemoveEmptyEntries))
            {
            };

            // Returns null when the item has no relations. Otherwise it keeps only relations whose
            // URL parses to a work item ID, labeled with the display Name of the relation type.
            LinkData[]? GetReferencedWorkItems()
            {
                var workItemRelations = adoWorkItem.Relations;
                if (workItemRelations == null)
                {
                    return null;
                }

                var relations = from r in workItemRelations
                                let id = AdoRelationsParser.TryParseWorkItemIdFromUrl(r.Url, out var workItemId) ? workItemId : null
                                where id != null
                                let rt = RelationTypes.GetRelationTypeByReferenceName(r.Rel).Name
                                select new
                                {
                                    Id = id,
                                    Rel = rt,
                                };
                return relations.Where(r => r != null).Select(r => new LinkData(r!.Id, r.Rel)).ToArray();
            }
        }

        /// <summary>
        /// Fetches only relations, not all expansions, and reports any VssException-bearing failure
        /// as LinkedWorkItemDoesNotExist.
        /// </summary>
        public GenericWorkItem GetWorkItem(WorkItemIdentifier workItemId)
        {
            try
            {
                var adoWorkItem = _workItemTrackingHttpClient.GetWorkItem(workItemId.GetExistingNumericId(), WorkItemExpand.Relations);
                return ToGenericWorkItem(adoWorkItem);
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                throw new BelroDorIntegrationException(ErrorCode.LinkedWorkItemDoesNotExist, ae);
            }
        }
    }
}
