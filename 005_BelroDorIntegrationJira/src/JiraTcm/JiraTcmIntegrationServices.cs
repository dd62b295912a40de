/*
 * Reads Jira issues as test cases and writes test cases back as Jira issues, leaving the steps
 * field format to subclasses through ParseSteps, SetStepsAndParameters and CheckTargetTypes.
 * GetTestCase turns an issue into a field dictionary plus relations whose reference names end in
 * ".in" or ".out". SaveTestCase gathers tracked field changes and the relation diff into one
 * IssueUpdate and sends a create or update. It adds the remaining links and deletes removed ones
 * in separate calls, then re-reads the issue through GetTestCase. GetTestCaseRelationTypes and
 * QueryFieldInformation describe the available link types and how each field may be synchronized.
 */
#nullable disable

using System;
using System.Collections.Generic;
using Gherkin.Ast;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Configuration.ConfigurationSections;
using BelroDor.Configuration.CustomizationsConfiguration;
using BelroDor.Integration.Jira.RestApi;
using BelroDor.Integration.Jira.RestApi.Models;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Utils.DependencyInjection;

namespace BelroDor.Integration.Jira.JiraTcm
{
    public abstract class JiraTcmIntegrationServices : JiraIntegrationServices
    {
        /// <summary>
        /// Fallback issue type for new test cases when the Jira configuration names none; see
        /// GetTestCaseIssueTypeName.
        /// </summary>
        private const string DefaultTestCaseIssueTypeName = "Test Case";
        /// <summary>
        /// Field ids that QueryFieldInformation reports as Readonly; this list is checked before
        /// the two Standard lists, so it takes precedence over them.
        /// </summary>
        internal static readonly string[] RestrictedFieldIdentifiers = { "project", "updated", "created", "labels", "issuetype", "issuelinks", "summary", "votes", "watches" };
        /// <summary>
        /// Field ids that QueryFieldInformation reports as Standard when they are not in the
        /// restricted list.
        /// </summary>
        internal static readonly string[] StandardFieldIdentifiers = { "priority", "status", "resolution", "assignee", "reporter", "description", "components", "issuekey", "comment", };
        /// <summary>
        /// Compared against a field's display name rather than its id; a match also yields
        /// Standard.
        /// </summary>
        internal static readonly string[] StandardFieldNames = { "Epic Link", "Sprint" };

        /// <summary>
        /// Computes change info for existing test cases in GetTestCaseChangeInfo, using the same
        /// Jira connection.
        /// </summary>
        protected readonly ChangelogTestCaseChangeInfoCalculator _changelogTestCaseChangeInfoCalculator;
        
        protected JiraTcmIntegrationServices(IJiraApiConnection jiraApiConnection, BelroDorTracer tracer, SyncSettings settings, ChangelogTestCaseChangeInfoCalculator changelogTestCaseChangeInfoCalculator) : base(jiraApiConnection, tracer, settings)
        {
            _changelogTestCaseChangeInfoCalculator = changelogTestCaseChangeInfoCalculator;
        }


        #region Loading Test Cases

        /// <summary>
        /// Resolves the id of the issue field that stores steps. A configured id is returned as is;
        /// otherwise the configured name is looked up through GetFieldByName on every call, and a
        /// missing field raises FieldNotFound. Both GetTestCase and saves with step changes call
        /// it.
        /// </summary>
        private string GetCustomStepsFieldId()
        {
            if (_settings.Configuration.Jira.CustomStepsField.Field.Id == null)
            { 
                var fieldName = _settings.Configuration.Jira.CustomStepsField.Field.Name;
                var stepsField = GetFieldByName(fieldName);
                if (stepsField == null) throw new BelroDorException(ErrorCode.FieldNotFound, $"Unable to find Jira Issue field '{fieldName}'");
                return stepsField.Id;
            }

            return _settings.Configuration.Jira.CustomStepsField.Field.Id;
        }

        /// <summary>
        /// Implemented by subclasses to decode the steps field of an issue; the parameters it
        /// outputs may be null, which GetTestCase replaces with an empty array.
        /// </summary>
        protected abstract TestStepData[] ParseSteps(IssueBean issue, string stepsFieldId, out TestCaseParameters[] testCaseParameterValues);

        /// <summary>
        /// Loads one issue and converts it into a TestCase whose field keys mix internal names
        /// (System.Title, System.Tags, __testCaseSteps, __testCaseParameters) with the issue's raw
        /// additional field keys.
        /// </summary>
        public override TestCase GetTestCase(TestCaseIdentifier testCaseId)
        {
            IssueBean issue;
            try
            {
                // Only HttpRequestException is turned into a connection error here; other
                // exceptions from the call pass through unchanged.
                issue = _jiraApiConnection.Api.GetIssue(testCaseId.GetExistingStringId(), "changelog");
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                throw new BelroDorIntegrationException(ErrorCode.TestManagementSystemConnectionError, ex);
            }


            var fieldValues = new Dictionary<string, object>();
            fieldValues["System.Title"] = issue.Fields.Summary;
            // Labels are joined with ';', e.g. [smoke, ui] becomes "smoke;ui", and no labels
            // become an empty string; SetFieldsForCreateOrUpdate splits on the same separator when
            // saving.
            fieldValues["System.Tags"] = issue.Fields.Labels == null ? "" : string.Join(";", issue.Fields.Labels);

            // GetCustomStepsFieldId can throw before ParseSteps runs if the configured steps field
            // name matches no field.
            fieldValues["__testCaseSteps"] = ParseSteps(issue, GetCustomStepsFieldId(), out TestCaseParameters[] testCaseTestCaseParameters);
            fieldValues["__testCaseParameters"] = testCaseTestCaseParameters ?? Array.Empty<TestCaseParameters>();

            // Dictionary.Add throws ArgumentException if an additional field key equals one of the
            // keys already set above.
            foreach (var additionalField in issue.Fields.AdditionalFields)
            {
                fieldValues.Add(additionalField.Key, additionalField.Value);
            }

            // Each link becomes a relation seen from this issue. When the other issue is the
            // inward one, the relation takes the type's inward label and a reference name ending
            // in ".in"; otherwise it takes the outward label and ".out". For a link type named L
            // with inward issue X, that gives target X and reference "L.in". The Jira link id is
            // kept in the LinkId attribute so ProcessRemoveRelations can delete the link later; an
            // issue without links gives an empty array.
            var relations = issue.Fields.Issuelinks != null
                ? issue.Fields.Issuelinks.Select(
                        (il, index) =>
                        {
                            var inOut = il.InwardIssue != null ? il.Type.Inward : il.Type.Outward;
                            var targetId = GenericWorkItemIdentifier.CreateExistingFromStringId((il.InwardIssue ?? il.OutwardIssue).Key);
                            var typeReferenceName = il.Type.Name + (il.InwardIssue != null ? ".in" : ".out");

                            return new ParsedWorkItemRelation(inOut, targetId, typeReferenceName, null, index,
                                new Dictionary<string, object>() { { "LinkId", il.Id } }, true);
                        })
                    .ToArray()
                : Array.Empty<ParsedWorkItemRelation>();

            var result = new TestCase(testCaseId, fieldValues, relations);
            return result;
        }

        #endregion

        #region Saving test cases (including step serialization)

        /// <summary>
        /// Implemented by subclasses to write steps and parameters into the update under the given
        /// steps field id; called only when either of them changed.
        /// </summary>
        protected abstract void SetStepsAndParameters(TestStepData[] testCaseTestSteps, TestCaseParameters[] testCaseTestCaseParameters, IssueUpdate issueUpdateOrCreate, string stepsFieldId);

        /// <summary>
        /// Saves a new or existing test case, then reloads it from Jira, copies the saved state
        /// into the given object and returns the reloaded one.
        /// </summary>
        public override TestCase SaveTestCase(TestCase testCase, string transactionComment)
        {
            // The history metadata type marks changes made by this sync;
            // SetFieldsForCreateOrUpdate may add the source hash as its description.
            var issueUpdateOrCreate = new IssueUpdate()
            {
                HistoryMetadata = new HistoryMetadata()
                {
                    Type = "belrodor:sync"
                }
            };

            var issueId = testCase.Identifier;
            bool hasFieldChanges = SetFieldsForCreateOrUpdate(testCase, issueUpdateOrCreate);
            // SetUpdatedRelations is the left operand of ||, so it runs even when fields changed
            // and always assigns both out arrays.
            bool additionalChanges = SetUpdatedRelations(testCase, issueUpdateOrCreate, out IssueLink[] additionalLinkUpdates, out ParsedWorkItemRelation[] removedRelations)
                || hasFieldChanges;
            
            // Issue type and project are sent only on creation.
            if (testCase.IsNew)
            {
                issueUpdateOrCreate.Fields["issuetype"] = new IssueTypeDetails() { Name = GetTestCaseIssueTypeName() };
                issueUpdateOrCreate.Fields["project"] = new ProjectDetails() { Key = testCase.ProjectKey };
            }

            bool forceChange = false;
            // With nothing to send, a force level of ReSyncAll or higher still causes a save;
            // forceChange records this for the summary choice below.
            if (!additionalChanges && _settings.ForceSynchronizationLevel >= ForceSynchronizationLevel.ReSyncAll)
            {
                forceChange = true;
                additionalChanges = true;
            }
            
            if (additionalChanges)
            {
                bool summarySaveChangeNeeded = false;
                // When the issue is new, or the request would carry no field change (only relation
                // changes, or a forced save), the summary gets a temporary suffix. A second update
                // below restores the real title, so the first request always contains a summary
                // change; e.g. title "Login" is saved as "Login (force update)" and then as
                // "Login".
                if (!hasFieldChanges || testCase.IsNew)
                {
                    if (testCase.IsNew)
                    {
                        _tracer.LogVerbose($"New Test Case created, we perform a temporary change for the 'Summary' field.");
                        issueUpdateOrCreate.Fields["summary"] = testCase.Title + " (new Test Case)";
                    }
                    else if (forceChange)
                    {
                        _tracer.LogVerbose("Force update was requested, we perform a temporary change for the 'Summary' field.");
                        issueUpdateOrCreate.Fields["summary"] = testCase.Title + " (force update)";
                    }
                    else
                    {
                        _tracer.LogVerbose("There are only relation changes, we track local hash with a temporary change for the 'Summary' field.");
                        issueUpdateOrCreate.Fields["summary"] = testCase.Title + " (tracking relation changes)";
                    }
                    summarySaveChangeNeeded = true;
                }

                try
                {
                    // A new issue has no key until CreateIssue returns, so the links held back by
                    // SetUpdatedRelations are created only afterwards. For an existing issue,
                    // removed links are deleted and extra links created before the main update is
                    // sent.
                    if (testCase.IsNew)
                    {
                        var createdIssue = _jiraApiConnection.Api.CreateIssue(issueUpdateOrCreate);
                        issueId = TestCaseIdentifier.CreateExistingFromStringId(createdIssue.Key);
                        ProcessAdditionalRelations(additionalLinkUpdates, issueId);
                    }
                    else
                    {
                        ProcessRemoveRelations(removedRelations);
                        ProcessAdditionalRelations(additionalLinkUpdates, issueId);
                        _jiraApiConnection.Api.UpdateIssue(issueId.GetExistingStringId(), issueUpdateOrCreate);
                    }

                    if (summarySaveChangeNeeded)
                    {
                        // Clearing Fields and Update leaves only the summary in the request, while
                        // HistoryMetadata stays set on the reused request object.
                        issueUpdateOrCreate.Fields.Clear();
                        issueUpdateOrCreate.Update.Clear();
                        issueUpdateOrCreate.Fields["summary"] = testCase.Title;
                        _jiraApiConnection.Api.UpdateIssue(issueId.GetExistingStringId(), issueUpdateOrCreate);
                    }
                }
                catch (System.Net.Http.HttpRequestException ex)
                {
                    // Only HttpRequestException is wrapped; calls that already succeeded, such as
                    // created or deleted links, are not undone.
                    throw new BelroDorIntegrationException(ErrorCode.TestManagementSystemSavingTestCaseFailed, $"Test Case #{issueId} cannot be saved.", ex);
                }
            }
            else
            {
                // No request is sent in this branch, but the issue is still reloaded below.
                _tracer.TraceInformation($"No actual changes made to the Jira Issue, use the '--force' command line option to reset change tracking for this local test case.");
            }

            // The reload gives the caller Jira's stored values, including the key assigned to a
            // new issue.
            var savedTestCase = GetTestCase(issueId);
            testCase.UpdateTo(savedTestCase);

            return savedTestCase;
        }

        private string GetTestCaseIssueTypeName()
        {
            // A null Jira section or null issue type setting falls back to the default name.
            return _settings.Configuration.Jira?.TestCaseIssueType?.Name ?? DefaultTestCaseIssueTypeName;
        }

        /// <summary>
        /// Implemented by subclasses to check added relations before any link is built from them.
        /// </summary>
        protected abstract void CheckTargetTypes(ParsedWorkItemRelation[] updatedRelations);


        /// <summary>
        /// Turns the relation diff into Jira link additions and returns true when there is any
        /// difference, even if it holds only removals. The first added link goes into the request's
        /// issuelinks update; the rest are returned in additionalLinkUpdates, which stays null when
        /// nothing was added.
        /// </summary>
        private bool SetUpdatedRelations(TestCase testCase, IssueUpdate issueUpdateOrCreate, out IssueLink[] additionalLinkUpdates, out ParsedWorkItemRelation[] removedRelations)
        {
            additionalLinkUpdates = null;

            bool hasChanges = testCase.RelationTracker.CalculateDiff(out var addedRelations, out removedRelations);
            if (!hasChanges)
                return false;

            CheckTargetTypes(addedRelations);

            var relationUpdates = new List<UpdateVerbValue>();

            foreach (var addedRelation in addedRelations)
            {
                // Reference names have the form "<link type name>.<in|out>", as produced by
                // GetTestCase and GetTestCaseRelationTypes; e.g. "L.in" gives link type L with the
                // target on the inward side, and any suffix other than "in" counts as outward.
                var relationTypeReferenceParts = addedRelation.TypeReferenceName.Split('.');
                var linkTypeName = relationTypeReferenceParts[0];
                var inSide = "in".Equals(relationTypeReferenceParts[1]);

                // An unknown link type name falls back to the first known link type.
                var linkType = IssueLinkTypes.LinkTypes.FirstOrDefault(lt => lt.Name == linkTypeName) ?? IssueLinkTypes.LinkTypes[0];
                var link = new IssueLink()
                {
                    Type = new IssueLinkType()
                    {
                        // we don't provide the Id, because that conflicts in case the translation differs
                        Name = linkType.Name
                    },
                };
                
                var target = new IssueBean()
                {
                    Key = addedRelation.TargetIdentifier.GetExistingStringId()
                };

                // Only the target side is filled here. The saved issue becomes the other side,
                // through the issuelinks update for the first link or in
                // ProcessAdditionalRelations for the rest.
                if (inSide)
                    link.InwardIssue = target;
                else
                    link.OutwardIssue = target;
                
                relationUpdates.Add(new UpdateVerbValue(UpdateVerbValue.Verbs.Add, link));
            }

            if (relationUpdates.Any())
            {
                // E.g. with three added links, one is sent in the create or update request and two
                // are created afterwards.
                var first = relationUpdates.First();

                // The first one gets added as an additional step (because we don't know the source key when initially creating)
                additionalLinkUpdates = relationUpdates.Skip(1).Select(lu => (IssueLink)lu.Add).ToArray();

                issueUpdateOrCreate.Update.Add("issuelinks", new[] { first });
            }

            return true;
        }

        /// <summary>
        /// Deletes each removed link by the LinkId attribute that GetTestCase stored on the
        /// relation, with one API call per link.
        /// </summary>
        private void ProcessRemoveRelations(ParsedWorkItemRelation[] removedRelations)
        {
            foreach (var removedRelation in removedRelations)
            {
                var linkIdDn = removedRelation.Attributes["LinkId"].ToString();
                _tracer.LogDiag("JiraTcm", $"Removing link: #{linkIdDn}: {removedRelation.TargetIdentifier}");

                _jiraApiConnection.Api.DeleteIssueLink(linkIdDn);
            }
        }

        /// <summary>
        /// Completes each held-back link with the saved issue's key on the side the target does not
        /// occupy, then creates it with its own API call; a null or empty array does nothing.
        /// </summary>
        private void ProcessAdditionalRelations(IssueLink[] additionalLinkUpdates, TestCaseIdentifier issueId)
        {
            if (additionalLinkUpdates == null || !additionalLinkUpdates.Any())
                return;

            foreach (var additionalLinkUpdate in additionalLinkUpdates)
            {
                _tracer.LogDiag("JiraTcm", "Adding additional link for: " + (additionalLinkUpdate.InwardIssue ?? additionalLinkUpdate.OutwardIssue).Key);

                // we've delayed to full connection creation until we have the issue key
                if (additionalLinkUpdate.InwardIssue != null)
                    additionalLinkUpdate.OutwardIssue = new IssueBean() { Key = issueId.GetExistingStringId() };
                else
                    additionalLinkUpdate.InwardIssue = new IssueBean() { Key = issueId.GetExistingStringId() };
                    
                _jiraApiConnection.Api.CreateIssueLink(additionalLinkUpdate);
            }
        }

        /// <summary>
        /// Copies tracked field updates into the request and returns whether any of them is an
        /// actual issue field change; the source hash only goes into the history metadata and does
        /// not count as a change.
        /// </summary>
        private bool SetFieldsForCreateOrUpdate(TestCase testCase, IssueUpdate issueUpdateOrCreate)
        {
            bool anyPropertyChange = false;
            bool testStepChanged = false;

            // A change tracked under the Jira name summary is copied to System.Title before the
            // updates are read, so the System.Title case below picks it up.
            if (testCase.FieldTracker.HasChanged("summary"))
            {
                // This ensures that the internal tracked hash changes when title changes, even in PushNew / PushUpdates
                testCase.FieldTracker.Set("System.Title", testCase.FieldTracker.Get<string>("summary"));
            }
            
            var updates = testCase.FieldTracker.GetUpdates();
            foreach (var update in updates)
            {
                switch (update.FieldId)
                {
                    case "System.Title":
                        issueUpdateOrCreate.Fields["summary"] = update.ValueAsString;
                        anyPropertyChange = true;
                        continue;

                    case "System.Tags":
                        // A null or empty tag value becomes an empty array, which clears the labels.
                        issueUpdateOrCreate.Fields["labels"] = (update.ValueAsString ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        anyPropertyChange = true;
                        continue;

                    case "__testCaseSourceHash":
                        // Values that are not a ScenarioSyncHash are ignored here.
                        if (update.Value is ScenarioSyncHash sourceHash)
                        {
                            issueUpdateOrCreate.HistoryMetadata.Description = "BelroDor-Source-Version:" + sourceHash.GetTrackableHashRepresentation();
                        }
                        continue;

                    case "__testCaseSteps":
                        // Steps and parameters only raise a flag, so both are written together
                        // once after the loop, even if only one of them changed.
                        testStepChanged = true;
                        continue;

                    case "__testCaseParameters":
                        testStepChanged = true;
                        continue;

                    default:
                        // System fields are skipped and do not count as a change.
                        if (!FieldIdentifiers.IsSystemField(update.FieldId))
                        {
                            var fieldId = update.FieldId;

                            // if no well-known custom field, we may provide the field name instead of id, query id to be sure:
                            if (!IssueFields.Any(f => f.Id.Equals(update.FieldId)))
                            {
                                var field = GetFieldByName(update.FieldId);
                                if (field != null)
                                    fieldId = field.Id;

                                // otherwise we just let it fail, if the name is completely off.
                            }

                            // The tracked value is sent as is, with no conversion to the field's
                            // type.
                            issueUpdateOrCreate.Fields[fieldId] = update.Value;
                            anyPropertyChange = true;
                        }

                        continue;
                }
            }


            if (testStepChanged)
            {
                // GetCustomStepsFieldId can throw FieldNotFound here.
                SetStepsAndParameters(testCase.TestSteps, testCase.TestCaseParameters, issueUpdateOrCreate, GetCustomStepsFieldId());
                anyPropertyChange = true;
            }

            return anyPropertyChange;
        }
        #endregion

        public override TestCaseChangeInfo GetTestCaseChangeInfo(TestCase testCase, IKeywordParser keywordParser)
        {
            // A test case without a Jira key yet has no history, so no change info is returned.
            if (testCase.Identifier.IsNew)
                return null;

            return _changelogTestCaseChangeInfoCalculator.GetTestCaseChangeInfo(testCase, _jiraApiConnection);
        }
               
        /// <summary>
        /// Produces two relation types per Jira link type, listing all inward ones first and then
        /// all outward ones; each names its opposite as reverse. For a type L this gives "L.in"
        /// with reverse "L.out", labelled with the inward text, and "L.out" with reverse "L.in",
        /// labelled with the outward text.
        /// </summary>
        public override RelationType[] GetTestCaseRelationTypes()
        {
            return IssueLinkTypes.LinkTypes
                .Select(ilt => new RelationType
                {
                    Name = ilt.Inward,
                    ReferenceName = ilt.Name + ".in",
                    ReverseReferenceName = ilt.Name + ".out"
                })
                .Concat(IssueLinkTypes.LinkTypes
                    .Select(ilt => new RelationType
                    {
                        Name = ilt.Outward,
                        ReferenceName = ilt.Name + ".out",
                        ReverseReferenceName = ilt.Name + ".in"
                    }))
                .ToArray();
        }

        /// <summary>
        /// System fields are reported read-only under their own identifier. Other input is matched
        /// against field ids ignoring case, then by name, and null is returned if neither matches.
        /// </summary>
        public override FieldInformation QueryFieldInformation(string fieldIdOrName)
        {
            if (FieldIdentifiers.IsSystemField(fieldIdOrName))
                return new FieldInformation(fieldIdOrName, fieldIdOrName, FieldType.Readonly);

            var fieldDetails = IssueFields.FirstOrDefault(f => f.Id.Equals(fieldIdOrName, StringComparison.OrdinalIgnoreCase))
                               ?? GetFieldByName(fieldIdOrName);
            if (fieldDetails == null)
                return null;

            // Ids in the restricted list win over the Standard lists; any other field is
            // Populatable.
            var fieldType = RestrictedFieldIdentifiers.Contains(fieldDetails.Id)
                ? FieldType.Readonly
                : StandardFieldIdentifiers.Contains(fieldDetails.Id) || StandardFieldNames.Contains(fieldDetails.Name)
                    ? FieldType.Standard
                    : FieldType.Populatable;

            // Summary is normally read-only, but becomes Standard when title synchronization is
            // turned off.
            if (fieldType == FieldType.Readonly && fieldDetails.Id == "summary" && _settings.Configuration.Customizations.DoNotSynchronizeTitle.Enabled)
            {
                fieldType = FieldType.Standard;
            }
            
            return new FieldInformation(fieldDetails.Id, fieldDetails.Name, fieldType);
        }
    }
}
