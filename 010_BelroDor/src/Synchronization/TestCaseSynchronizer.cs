/*
 * Applies locally parsed scenario data to one test case work item: title, tags, links, attached
 * files, steps, parameters, custom fields and a source hash. Each setter compares the incoming
 * value with the current state of the wrapped test case, changes it in place, and sets IsDirty
 * only when something differs. Attached files are an exception: they are only staged, and become
 * relations inside Save. Save writes nothing while the case is clean. Otherwise it applies the
 * staged attachments first, then saves through the integration services, or in dry-run mode only
 * traces and gives a new case a dry-run identifier. A generic relation change tracker computes the
 * add and remove lists for links and attachments, and static helpers compare steps and skip
 * leading ignored steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Integration;
using BelroDor.Integration.AzureDevOps;
using BelroDor.Integration.TestCaseManagement;
using BelroDor.Parsing;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Synchronization
{
    public class TestCaseSynchronizer : ICustomFieldValueSynchronizer
    {
        /// <summary>
        /// Set by every setter that changes a value and cleared by a successful Save. It starts
        /// equal to the constructor's isNew flag.
        /// </summary>
        public bool IsDirty { get; set; }
        /// <summary>
        /// Unlike InitializedAsNew, which keeps the constructor argument, this is read from the
        /// current identifier. A dry-run save of a new case replaces that identifier.
        /// </summary>
        public bool IsNew => Id.IsNew;
        public bool InitializedAsNew { get; }

        public TestCaseIdentifier Id => TestCase.Identifier;

        public string Title
        {
            get => _testCase.Title;
            // Compares with an ordinal string equality, so a change in letter case alone also
            // marks the case dirty.
            set
            {
                if (_testCase.Title != value)
                {
                    _testCase.Title = value;
                    IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Rebuilt from the semicolon-separated field on every read, so it reflects the result of
        /// SetTags immediately.
        /// </summary>
        public string[] Tags => GetTags(_testCase);
        public TestCaseParameters[] ParamValues => GetParameterValues();

        public LinkData[] Links => GetLinks(_testCase);

        /// <summary>
        /// Returns the staged list from SetAttachedFiles until UpdateAttachments applies it and
        /// resets the staging field to null.
        /// </summary>
        public AttachedFileData[] AttachedFiles => _updatedAttachedFiles ?? OriginalAttachedFiles;

        public AttachedFileData[] OriginalAttachedFiles => GetAttachedFiles(_testCase);

        public const string SourceVersionPrefix = "BelroDor-Source-Version:";

        internal TestCase TestCase => _testCase;
        internal RelationTypes RelationTypes => _relationTypes;

        protected readonly ITagSynchronization _tagSynchronization;
        protected readonly IIntegrationServices _integrationServices;
        protected readonly TestCase _testCase;
        protected readonly RelationTypes _relationTypes;
        protected readonly SyncSettings _syncSettings;
        protected readonly BelroDorTracer _tracer;
        protected readonly SynchronizationContext _synchronizationContext;
        private readonly RelationType _defaultRelationType;
        private readonly LinkRelationChangeTracker _linkRelationChangeTracker;
        private readonly AttachedFileRelationChangeTracker _attachedFileRelationChangeTracker;

        private AttachedFileData[] _updatedAttachedFiles;

        /// <summary>
        /// A new test case starts dirty, so Save persists it even if no setter finds a difference.
        /// </summary>
        public TestCaseSynchronizer(TestCase testCase, bool isNew, RelationType defaultRelationType,
            ITagSynchronization tagSynchronization, IIntegrationServices integrationServices,
            RelationTypes relationTypes, SyncSettings syncSettings, BelroDorTracer tracer, SynchronizationContext synchronizationContext)
        {
            _testCase = testCase;
            _tagSynchronization = tagSynchronization;
            _integrationServices = integrationServices;
            _relationTypes = relationTypes;
            _syncSettings = syncSettings;
            _tracer = tracer;
            _synchronizationContext = synchronizationContext;
            _defaultRelationType = defaultRelationType;

            // The link tracker needs the relation types and the default type, because links
            // without a type fall back to the default relation type name.
            _linkRelationChangeTracker = new LinkRelationChangeTracker(_relationTypes, _tracer, _defaultRelationType);
            _attachedFileRelationChangeTracker = new AttachedFileRelationChangeTracker();

            IsDirty = isNew;
            InitializedAsNew = isNew;
        }

        /// <summary>
        /// Shared diff between the relations currently on the work item and the desired ones.
        /// Subclasses decide what counts as the same relation and what counts as a change to it.
        /// </summary>
        private abstract class RelationChangeTracker<TItem>
        {
            protected abstract bool RelationEqual(TItem addedRelation, TItem existingRelation);
            protected abstract bool IsRelationChanged(TItem existingRelation, TItem matchingNewRelation);

            /// <summary>
            /// Starts by treating every new item as an addition. Each existing item then looks up
            /// the first equal new item: an unchanged match is dropped from the additions, while a
            /// changed match keeps its addition and puts the existing item on the removal list, so
            /// it is replaced. For example, existing [A,B] against new [B,C] with B unchanged gives
            /// add [C], and A goes to the no-match hook.
            /// </summary>
            public bool UpdateRelations(TItem[] existingRelations, TItem[] newRelations,
                out List<TItem> relationsToAdd, out List<TItem> relationsToRemove)
            {
                relationsToAdd = newRelations.ToList();
                relationsToRemove = new List<TItem>();

                if (existingRelations.Any())
                {
                    foreach (var existingRelation in existingRelations)
                    {
                        // Because an unchanged match is removed from relationsToAdd, a second
                        // existing item equal to the same new item finds nothing and is handed to
                        // the no-match hook.
                        var addedLink = relationsToAdd.Find(l => RelationEqual(l, existingRelation));
                        if (addedLink != null)
                        {
                            if (IsRelationChanged(existingRelation, addedLink))
                            {
                                relationsToRemove.Add(existingRelation);
                                OnRelationChanged(existingRelation, addedLink);
                            }
                            else
                            {
                                relationsToAdd.Remove(addedLink);
                            }
                        }
                        else
                        {
                            OnExistingRelationWithoutMatch(existingRelation, relationsToRemove, relationsToAdd);
                        }
                    }
                }

                // Returns false only when there is nothing to add and nothing to remove. Callers
                // use that result to skip all work.
                if (!relationsToAdd.Any() && !relationsToRemove.Any())
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The default hook leaves unmatched existing relations untouched, so they stay on the
            /// work item.
            /// </summary>
            protected virtual void OnExistingRelationWithoutMatch(TItem existingRelation, List<TItem> relationsToRemove, List<TItem> relationsToAdd)
            {}

            protected virtual void OnRelationChanged(TItem existingRelation, TItem newRelation)
            { }
        }

        private class LinkRelationChangeTracker : RelationChangeTracker<LinkData>
        {
            private readonly RelationTypes _relationTypes;
            private readonly BelroDorTracer _tracer;
            private readonly RelationType _defaultRelationType;

            public LinkRelationChangeTracker(RelationTypes relationTypes, BelroDorTracer tracer,
                RelationType defaultRelationType)
            {
                _defaultRelationType = defaultRelationType;
                _relationTypes = relationTypes;
                _tracer = tracer;
            }

            protected override bool RelationEqual(LinkData addedLink, LinkData existingLink)
            {
                return LinkEqual(addedLink, existingLink, _relationTypes);
            }

            /// <summary>
            /// A new link without a type counts as the default relation type. A change of the
            /// tracked flag alone also counts as a change, which replaces the relation.
            /// </summary>
            protected override bool IsRelationChanged(LinkData existingLink, LinkData matchingNewLink)
            {
                return (matchingNewLink.Type ?? _defaultRelationType.Name) != existingLink.Type
                       || !(existingLink.IsTrackedLink == matchingNewLink.IsTrackedLink);
            }

            /// <summary>
            /// Only tracked links are removed when they no longer appear locally. Untracked links
            /// that were added on the server are left in place.
            /// </summary>
            protected override void OnExistingRelationWithoutMatch(LinkData existingRelation, List<LinkData> relationsToRemove, List<LinkData> relationsToAdd)
            {
                if (existingRelation.IsTrackedLink)
                {
                    relationsToRemove.Add(existingRelation);
                }
            }

            protected override void OnRelationChanged(LinkData existingRelation, LinkData newRelation)
            {
                // The message is passed as a lambda, so the string is only built when the tracer
                // actually uses it.
                _tracer.LogDiag("Link",  
                    () => $"Link to #{existingRelation.WorkItemIdentifier} changed from '{existingRelation.Type}' to '{newRelation.Type ?? _defaultRelationType.Name}'.");
            }
        }

        private class AttachedFileRelationChangeTracker : RelationChangeTracker<AttachedFileData>
        {
            /// <summary>
            /// Attachments are matched by file name only. This is why SetAttachedFiles requires the
            /// names to be unique.
            /// </summary>
            protected override bool RelationEqual(AttachedFileData addedRelation, AttachedFileData existingRelation)
            {
                return addedRelation.Name == existingRelation.Name;
            }

            /// <summary>
            /// A matched attachment is changed when its label differs, or when both checksums are
            /// known and differ case-insensitively. If either checksum is missing, only the label
            /// decides.
            /// </summary>
            protected override bool IsRelationChanged(AttachedFileData existingRelation, AttachedFileData matchingNewRelation)
            {
                if (existingRelation.Label != matchingNewRelation.Label)
                {
                    return true;
                }
                if (string.IsNullOrEmpty(existingRelation.FileChecksum))
                {
                    return false;
                }
                // The computed checksum is stored on the new item itself, so SaveAttachment later
                // reuses it instead of reading the file again.
                matchingNewRelation.FileChecksum ??= ChecksumCalculator.GetChecksum(matchingNewRelation.FilePath);
                if (string.IsNullOrEmpty(matchingNewRelation.FileChecksum))
                {
                    return false;
                }
                return !existingRelation.FileChecksum.Equals(matchingNewRelation.FileChecksum, StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// Every existing attachment whose name is absent from the new list is removed, unlike
            /// links, where only tracked ones are.
            /// </summary>
            protected override void OnExistingRelationWithoutMatch(AttachedFileData existingRelation, List<AttachedFileData> relationsToRemove, List<AttachedFileData> relationsToAdd)
            {
                relationsToRemove.Add(existingRelation);
            }
        }

        // parsed from TFS
        internal static string[] GetTags(TestCase testCase)
        {
            // Empty entries are dropped after trimming; for example "a; ;b;" gives ["a","b"].
            return testCase.Tags
                            .Split(';')
                            .Select(t => t.Trim())
                            .Where(t => t.Length > 0)
                            .ToArray();
        }

        // parsed from TFS
        internal static LinkData[] GetLinks(TestCase testCase)
        {
            // Only relations flagged as links are read, and the relation comment is carried into
            // LinkData.Comment.
            return testCase
                .Relations
                .Where(l => l.IsLink)
                .Select(l => new LinkData(l.TargetIdentifier, l.TypeName, l.IsTrackedLink, l.TargetType) { Comment = l.Comment })
                .ToArray();
        }

        // parsed from TFS
        internal static AttachedFileData[] GetAttachedFiles(TestCase testCase)
        {
            return testCase.Relations
                .Where(l => l.IsBelroDorAttachedFile)
                .Select(l =>
                {
                    // The note has the layout label[,checksum]. "log,ab12" gives label "log" and
                    // checksum "ab12", and "log" gives a null checksum. Only the first two
                    // comma-separated parts are read.
                    var parts = l.AttachedFileBelroDorNote.Split(new[] {','});
                    var label = parts[0];
                    var checksum = parts.Length > 1 ? parts[1] : null;

                    return new AttachedFileData
                    {
                        Name = l.AttachedFileName,
                        Label = label,
                        TargetUrl = l.TargetUrl,
                        FileChecksum = checksum
                    };
                })
                .ToArray();
        }

        // parsed from Gherkin
        public void SetTags(string[] newLocalTags)
        {
            // The server tags are captured before any change. They are needed both for the merge
            // and for restoring ignored tags.
            var existingServerTags = Tags;

            // The order matters: unsupported local tags are dropped first, the rest are
            // transformed to server form, then merged with the server tags, and finally ignored
            // server tags are added back.
            newLocalTags = HandleSupportedLocalTags(newLocalTags);

            var transformedGherkinTags = HandleLocalToServerTagTransformation(newLocalTags);

            var mergedTags = _tagSynchronization.MergeTags(existingServerTags, transformedGherkinTags);

            mergedTags = HandleIgnoredTestCaseTags(existingServerTags, mergedTags);

            // The tag field is rewritten, and the case marked dirty, only when the merged result
            // is not equivalent to the original server tags.
            if (!mergedTags.IsEquivalentTo(existingServerTags))
            {
                _testCase.Tags = string.Join(";", mergedTags);
                IsDirty = true;
            }
        }

        public void SetLinks(LinkData[] newLinks)
        {
            // The diff runs against the link relations currently on the work item, rebuilt from
            // Relations on each call.
            if (!_linkRelationChangeTracker.UpdateRelations(Links, newLinks, out var addedLinks, out var removedLinks))
            {
                return;
            }

            IsDirty = true;

            // Removals run before additions because removal matches on target and type name. When
            // only the tracked flag changed, the old and new relations share both values, so
            // removing after adding would delete the new relation as well.
            foreach (var removedLink in removedLinks)
            {
                _testCase.Relations.RemoveAll(r => r.TargetIdentifier == removedLink.WorkItemIdentifier && r.TypeName == removedLink.Type);
            }

            foreach (var addedLink in addedLinks)
            {
                // A link without a type resolves to the default relation type. A named type that
                // is not found yields null and the exception below.
                var relationType = GetRelationType(addedLink);

                if (relationType == null)
                {
                    throw new BelroDorException(ErrorCode.RelationTypeNotFound, "Unable to find relation type '" + addedLink.Type + "'. Possible values: " + string.Join(", ", _relationTypes.Items.Select(e => e.Name)));
                }

                var linkComment = new Dictionary<string, object>();
                // Tracked links get a fixed marker comment in place of their own comment.
                // Untracked links keep their comment, if they have one.
                if (addedLink.IsTrackedLink)
                {
                    linkComment["comment"] = "Synched-by-BelroDor";
                }
                else if (addedLink.Comment != null)
                {
                    linkComment["comment"] = addedLink.Comment;
                }

                _testCase.Relations.Add(new ParsedWorkItemRelation(relationType.Name, addedLink.WorkItemIdentifier, relationType.ReferenceName, null, null, linkComment, null, addedLink.TargetType));
            }
        }

        /// <summary>
        /// Links to different work items never match. When neither type is an artifact link name,
        /// the same target is enough to match, so a type change is caught later by
        /// IsRelationChanged and handled as a replacement rather than an add plus a remove.
        /// </summary>
        public static bool LinkEqual(LinkData l1, LinkData l2, RelationTypes relationTypes)
        {
            if (l1.WorkItemIdentifier != l2.WorkItemIdentifier)
                return false;

            if (!relationTypes.IsArtifactLinkName(l1.Type) && !relationTypes.IsArtifactLinkName(l2.Type))
                return true;

            return l1.Type == l2.Type; // use Link and Hyperlink as different link types
        }

        /// <summary>
        /// Returns whatever the lookup yields for a named type, including null. SetLinks turns a
        /// null into an exception that lists the valid names.
        /// </summary>
        private RelationType GetRelationType(LinkData linkData)
        {
            if (linkData.Type != null)
            {
                return _relationTypes.GetRelationTypeByTypeName(linkData.Type);
            }
            else
            {
                return _defaultRelationType;
            }
        }

        /// <summary>
        /// Only stages the list; no relation changes until Save calls UpdateAttachments. The
        /// uniqueness check runs after the diff, so a list that matches the current attachments is
        /// accepted without being checked.
        /// </summary>
        public void SetAttachedFiles(AttachedFileData[] attachedFiles)
        {
            if (!_attachedFileRelationChangeTracker.UpdateRelations(
                    OriginalAttachedFiles, attachedFiles,
                    out var addedRelations, out var removedRelations))
            {
                return;
            }

            // Collects the file path of every file whose name occurs more than once. Two "a.txt"
            // files from different folders are both listed in the message.
            var nonUniqueAttachedFileNameGroups = attachedFiles.GroupBy(af => af.Name).Where(g => g.Count() > 1).SelectMany(g => g.Select(af => af.FilePath)).ToArray();
            if (nonUniqueAttachedFileNameGroups.Any())
            {
                throw new BelroDorException(ErrorCode.TestCaseFileAttachmentNotUnique, "The file names of the attached files must be unique. Files with non-unique file names: " + string.Join(", ", nonUniqueAttachedFileNameGroups) + ".");
            }

            IsDirty = true;

            _updatedAttachedFiles = attachedFiles;
        }

        /// <summary>
        /// The diff is computed again at save time against the relations on the work item, so it
        /// reflects the state at that moment.
        /// </summary>
        private void UpdateAttachments()
        {
            if (_updatedAttachedFiles == null)
            {
                // No updates in attached files, we can skip saving them.
                return;
            }

            if (!_attachedFileRelationChangeTracker.UpdateRelations(
                    OriginalAttachedFiles, _updatedAttachedFiles,
                    out var addedRelations, out var removedRelations))
            {
                return;
            }

            foreach (var attachedFileData in removedRelations)
            {
                // Removed and changed attachments are deleted by target URL. A changed file is
                // then uploaded again as an addition.
                _testCase.Relations.RemoveAll(r => r.TargetUrl == attachedFileData.TargetUrl);
            }

            var attachmentRelationType = _relationTypes.AttachedFileRelationType;
            foreach (var attachedFileData in addedRelations)
            {
                // In dry-run mode no relation is added for a new file; each addition is only
                // traced.
                if (_syncSettings.IsDryRun)
                {
                    SaveAttachmentDryRun();
                }
                else
                {
                    SaveAttachment(attachedFileData, attachmentRelationType);
                }
            }

            // Clearing the staged list makes AttachedFiles read from the relations again, and
            // makes a later Save skip this work.
            _updatedAttachedFiles = null;
        }

        private void SaveAttachmentDryRun()
        {
            _tracer.TraceInformation("Skip creating Test Case attachment because dry-run mode is enabled.");
        }

        private void SaveAttachment(AttachedFileData attachedFileData, RelationType attachmentRelationType)
        {
            var attachment = CreateAttachment(attachedFileData);

            // Usually already filled in by IsRelationChanged or by the caller; it is computed here
            // only when still null.
            attachedFileData.FileChecksum ??= ChecksumCalculator.GetChecksum(attachedFileData.FilePath);

            // Builds the same label[,checksum] layout that GetAttachedFiles reads back. Label
            // "log" with checksum "ab12" gives the comment "Synched-by-BelroDor:log,ab12".
            var belroDorNote = string.IsNullOrEmpty(attachedFileData.FileChecksum) ? "" : ("," + attachedFileData.FileChecksum);

            // The name attribute is what GetAttachedFiles reads back as the file name, and the
            // comment carries the label and checksum note.
            _testCase.Relations.Add(new ParsedWorkItemRelation(attachmentRelationType.Name, attachment.Url, attachmentRelationType.ReferenceName,
                attributes: new Dictionary<string, object>
                {
                    { "name", attachedFileData.Name },
                    { "comment", "Synched-by-BelroDor:" + attachedFileData.Label + belroDorNote }
                }));
        }

        /// <summary>
        /// The base implementation always throws, so uploading an attachment requires a subclass
        /// that overrides it. SaveAttachment reaches it only outside dry-run mode.
        /// </summary>
        protected virtual AttachmentReference CreateAttachment(AttachedFileData attachedFileData)
        {
            throw new BelroDorException(ErrorCode.FileAttachmentNotSupported, "File attachments are not supported with this integration.");
        }

        /// <summary>
        /// Resolves a field id or name and rejects three cases: an unknown field, a field managed
        /// by BelroDor, and a non-standard field under a license at or below Free. When no license
        /// is present, the license check is skipped.
        /// </summary>
        private string GetFieldIdentifierForUpdate(string fieldIdOrName)
        {
            var fieldInfo = _integrationServices.QueryFieldInformation(fieldIdOrName);
            if (fieldInfo == null)
            {
                throw new BelroDorException(ErrorCode.FieldNotFoundForUpdate, $"Unable to update field '{fieldIdOrName}': No such field has found.");
            }
            if (fieldInfo.Type == FieldType.BelroDorManaged)
            {
                throw new BelroDorException(ErrorCode.ManagedFieldUpdateNotAllowed, $"Unable to update field '{fieldIdOrName}': This field is either read-only or maintained by BelroDor.");
            }
            if (fieldInfo.Type == FieldType.Other && _synchronizationContext.License != null && _synchronizationContext.License.LicenseType <= LicenseType.Free)
            {
                // A telemetry event is recorded before the exception is thrown, so the license
                // limit is tracked even if the caller handles the error.
                TelemetryServiceEvents.TrackLicenseLimit(TelemetryService.Instance, "sync_field_upd");
                throw new BelroDorException(ErrorCode.LicenseLimitCustomUpadteField, $"Unable to update field '{fieldIdOrName}': Your license type does not allow updating non-standard fields.");
            }

            return fieldInfo.FieldIdentifier;
        }

        /// <summary>
        /// Uses the same update validation as the setter, so reading a managed or
        /// license-restricted field also throws.
        /// </summary>
        public TValue GetCustomFieldValue<TValue>(string fieldIdOrName, TValue defaultValue = default)
        {
            var fieldIdentifier = GetFieldIdentifierForUpdate(fieldIdOrName);

            return _testCase.GetCustomFieldValue(fieldIdentifier, defaultValue);
        }

        public void SetCustomFieldValue(string fieldIdOrName, object value)
        {
            var fieldIdentifier = GetFieldIdentifierForUpdate(fieldIdOrName);

            SetCustomFieldValueWithIdentifier(fieldIdentifier, value);
        }

        /// <summary>
        /// The write and the dirty flag are skipped when the stored value already counts as equal.
        /// </summary>
        protected virtual void SetCustomFieldValueWithIdentifier(string fieldIdentifier, object value)
        {
            var currentValue = _testCase.GetCustomFieldValue<object>(fieldIdentifier);
            if (CustomFieldEquals(currentValue, value))
            {
                return;
            }

            _testCase.SetCustomFieldValue(fieldIdentifier, value);

            IsDirty = true;
        }

        /// <summary>
        /// Equal when Equals holds, or when the stored value is null and the new value is "". For
        /// example, current null and new "" count as equal, while current "" and new null do not.
        /// </summary>
        private static bool CustomFieldEquals(object currentValue, object updatedValue)
        {
            if (Equals(currentValue, updatedValue))
            {
                return true;
            }
            if (currentValue == null && updatedValue is string updatedString && updatedString == "") // empty string initially can return as null
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clean test cases are not written. If saving throws, IsDirty stays true, because it is
        /// only cleared after both branches return.
        /// </summary>
        public void Save(string transactionComment = null)
        {
            if (!IsDirty)
            {
                return;
            }

            // Attachments are applied first so their relation changes are part of the test case
            // that is saved next.
            UpdateAttachments();

            if (_syncSettings.IsDryRun)
            {
                SaveTestCaseDryRun();
            }
            else
            {
                SaveTestCase(transactionComment);
            }

            IsDirty = false;
        }

        private void SaveTestCaseDryRun()
        {
            // Only a new case gets the dry-run identifier, so IsNew can change after this call
            // while InitializedAsNew keeps its value.
            if (IsNew)
            {
                TestCase.Identifier = TestCaseIdentifier.CreateDryRun();
            }

            _tracer.TraceInformation("Skip saving Test Case because dry-run mode is enabled.");
        }

        private void SaveTestCase(string transactionComment)
        {
            _integrationServices.SaveTestCase(_testCase, transactionComment);
        }

        public virtual void SetTestSteps(params TestStepData[] localTestCaseSteps)
        {
            // A null remote or local step list is treated as empty.
            var remoteTestCaseSteps = TestCase.TestSteps ?? Array.Empty<TestStepData>();
            localTestCaseSteps ??= Array.Empty<TestStepData>();
            var newSteps = new List<TestStepData>();

            // Leading remote steps with an ignored prefix are kept first, so the local steps are
            // laid out after them.
            HandleLeadingIgnoredStepsForTestSteps(newSteps, remoteTestCaseSteps);

            var updated = CalculateStepDiffForTestSteps(localTestCaseSteps, remoteTestCaseSteps, newSteps);

            if (!updated)
            {
                return;
            }

            // The step list is replaced only when the diff reports a change; otherwise the
            // existing array on the test case stays as it is.
            TestCase.TestSteps = newSteps.ToArray();
            IsDirty = true;
        }

        private bool CalculateStepDiffForTestSteps(TestStepData[] localTestCaseSteps, TestStepData[] remoteTestCaseSteps, List<TestStepData> newSteps)
        {
            // Steps already preserved as leading ignored steps are left out, so only the remaining
            // remote steps take part in the comparison.
            var oldSteps = new Queue<TestStepData>(remoteTestCaseSteps.Where(s => !newSteps.Contains(s)));

            // New steps copy only the action and expected result, not the local step object
            // itself.
            TestStepData CreateStepAction(TestStepData s) => new TestStepData
            {
                ActionStep = s.ActionStep,
                ExpectedResultStep = s.ExpectedResultStep
            };

            var stepsToProcess = new Queue<TestStepData>(localTestCaseSteps);

            bool anyChanges = false;
            // Each pass handles the front of both queues: equal steps are reused, local steps
            // inserted before a known remote step are copied, remote steps missing locally are
            // dropped, and otherwise the front remote step is edited in place.
            while (stepsToProcess.Any())
            {
                if (!oldSteps.Any()) // later steps are new: simple copy
                {
                    // Once the remote steps run out, every remaining local step is an addition.
                    var newStepData = CreateStepAction(stepsToProcess.Dequeue());
                    newSteps.Add(newStepData);
                    anyChanges = true;
                }
                else if (TestStepEqual(oldSteps.Peek(), stepsToProcess.Peek())) // still same step
                {
                    // The remote step object itself is kept, not a copy of the local one.
                    newSteps.Add(oldSteps.Dequeue());
                    stepsToProcess.Dequeue();
                }
                else if (stepsToProcess.FirstOrDefault(ns => TestStepEqual(oldSteps.Peek(), ns)) is { } firstMatchingStep) // step was changed
                {
                    // The front remote step appears later in the local list, so the local steps
                    // before it were inserted. For old [A,B] and new [X,A,B], X is copied and then
                    // A and B match in the following passes.
                    while (!ReferenceEquals(stepsToProcess.Peek(), firstMatchingStep))
                    {
                        var newStepData = CreateStepAction(stepsToProcess.Dequeue());
                        newSteps.Add(newStepData);
                    }
                    anyChanges = true;
                }
                else if (oldSteps.FirstOrDefault(os => TestStepEqual(os, stepsToProcess.Peek())) is { } firstMatchingOldStep) // structure was changed: steps removed
                {
                    // The front local step appears later in the remote list, so the remote steps
                    // before it were deleted. For old [A,B,C] and new [C], A and B are dropped.
                    while (!ReferenceEquals(oldSteps.Peek(), firstMatchingOldStep))
                    {
                        oldSteps.Dequeue();
                    }
                    anyChanges = true;
                }
                else // test step changed
                {
                    // Neither front step appears in the other list, so the remote step is kept
                    // with the local texts copied onto it. For old [A] and new [A'], A is reused
                    // with A' texts.
                    var newStepData = stepsToProcess.Dequeue();
                    var oldStepData = oldSteps.Dequeue();
                    oldStepData.ActionStep = newStepData.ActionStep;
                    oldStepData.ExpectedResultStep = newStepData.ExpectedResultStep;
                    newSteps.Add(oldStepData);
                    anyChanges = true;
                }
            }

            // check the other way: maybe source does not have any more steps but somehow TFS has more
            anyChanges = anyChanges || oldSteps.Any();

            // Leftover remote steps are never copied into newSteps, so assigning the new list also
            // drops them.
            return anyChanges;
        }

        protected virtual TestCaseParameters[] GetParameterValues()
        {
            // A missing parameter list reads as empty.
            return _testCase.TestCaseParameters ?? Array.Empty<TestCaseParameters>();
        }

        /// <summary>
        /// A null or empty argument on a case without parameters is a no-op. Otherwise the
        /// element-wise comparison decides whether the list is replaced.
        /// </summary>
        public virtual void SetParameterValues(params TestCaseParameters[] paramValues)
        {
            var currentValues = _testCase.TestCaseParameters ?? Array.Empty<TestCaseParameters>();
            paramValues ??= Array.Empty<TestCaseParameters>();

            if (currentValues.SequenceEqual(paramValues))
            {
                return;
            }

            _testCase.TestCaseParameters = paramValues;
            IsDirty = true;
        }

        /// <summary>
        /// Goes through SetParameterValues, so the case becomes dirty only when parameters were
        /// present.
        /// </summary>
        public virtual void ClearParameterValues()
        {
            SetParameterValues(Array.Empty<TestCaseParameters>());
        }

        /// <summary>
        /// Does nothing in this class; only a subclass can apply automation settings.
        /// </summary>
        public virtual void SetAutomation(AutomationSettings automationSettings)
        {
        }

        /// <summary>
        /// Also a no-op here, matching SetAutomation.
        /// </summary>
        public virtual void ClearAutomation()
        {
        }

        public TestCaseChangeInfo GetLastChangeInfo(IKeywordParser keywordParser)
        {
            return _integrationServices.GetTestCaseChangeInfo(_testCase, keywordParser);
        }

        /// <summary>
        /// Stored under a fixed key in the field tracker. With setDirty false, a caller can record
        /// the hash without forcing a save.
        /// </summary>
        public void SetSourceHash(ScenarioSyncHash localHash, bool setDirty = true)
        {
            _testCase.FieldTracker.Set("__testCaseSourceHash", localHash);
            if (setDirty)
            {
                IsDirty = true;
            }
        }

        internal static bool IsIgnoreTestCaseStepsEnabled(ISyncSettings settings)
        {
            // The configuration is only read when it has been resolved, so this returns false
            // before resolution instead of touching Configuration.
            return settings.IsConfigurationResolved && settings.Configuration.Customizations.IgnoreTestCaseSteps.Enabled;
        }

        private static bool IsParameterListStepPossible(ISyncSettings settings)
        {
            return settings.IsConfigurationResolved && settings.Configuration.Synchronization.Format.ShowParameterListStep != ShowParameterListStepOption.Never;
        }

        /// <summary>
        /// Ignored steps can occur when the ignore customization is enabled, or for a data-driven
        /// test when the parameter list step is not set to Never.
        /// </summary>
        public static bool IsIgnoredStepsPossible(ISyncSettings settings, bool isDataDrivenTest)
        {
            return IsIgnoreTestCaseStepsEnabled(settings) || (isDataDrivenTest && IsParameterListStepPossible(settings));
        }

        private void HandleLeadingIgnoredStepsForTestSteps(List<TestStepData> newSteps, TestStepData[] remoteTestCaseSteps)
        {
            IEnumerable<TestStepData> GetLeadingPrefixedTestSteps(IEnumerable<TestStepData> testSteps, string[] prefixes)
            {
                // Takes only the leading run of steps whose action text starts with a prefix,
                // compared case-insensitively in the current culture. The first step that does not
                // match ends the run.
                return testSteps.TakeWhile(step => prefixes.Any(p => step.ActionStep.Text.ToString().StartsWith(p, StringComparison.CurrentCultureIgnoreCase)));
            }

            if (IsIgnoreTestCaseStepsEnabled(_syncSettings))
            {
                var ignoredStepPrefixes = _syncSettings.Configuration.Customizations.IgnoreTestCaseSteps.IgnoredPrefixes;
                newSteps.AddRange(GetLeadingPrefixedTestSteps(remoteTestCaseSteps, ignoredStepPrefixes));
            }
        }

        /// <summary>
        /// Skips the leading steps that start with "Parameters:" or an ignored prefix, and reports
        /// the index of the last "Parameters:" step in that run. For ["Parameters: x","Given a"]
        /// with no ignored prefixes, it returns ["Given a"] with index 0.
        /// </summary>
        internal static TestStepData[] FilterIgnoredSteps(ISyncSettings settings, IEnumerable<TestStepData> testSteps, out int? parameterListStepIndex)
        {
            var ignoredStepPrefixes = Array.Empty<string>();
            var parameterListPrefixes = Array.Empty<string>();
            if (IsParameterListStepPossible(settings))
            {
                parameterListPrefixes = new[] { "Parameters:" };
            }
            if (IsIgnoreTestCaseStepsEnabled(settings))
            {
                ignoredStepPrefixes = settings.Configuration.Customizations.IgnoreTestCaseSteps.IgnoredPrefixes;
            }
            parameterListStepIndex = null;

            if (ignoredStepPrefixes.Length == 0 && parameterListPrefixes.Length == 0)
            {
                // With no prefix to check, every step is returned and the index stays null.
                return testSteps.ToArray();
            }
            else 
            {
                int? localParameterListStepIndex = null;
                var result = testSteps.SkipWhile((step, stepIndex) =>
                    {
                        // A step without plain action text is treated as "", so it matches no
                        // prefix and ends the skipped run.
                        var plainText = step.GetPlainTextAction() ?? "";
                        if (parameterListPrefixes.Any(p => plainText.StartsWith(p, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            localParameterListStepIndex = stepIndex;
                            return true;
                        }
                        else
                        {
                            return ignoredStepPrefixes.Any(p => plainText.StartsWith(p, StringComparison.CurrentCultureIgnoreCase));
                        }
                    })
                    .ToArray();
                // The index is copied only after ToArray, because the SkipWhile predicate that
                // sets it runs lazily during enumeration.
                parameterListStepIndex = localParameterListStepIndex;
                return result;
            }
        }

        /// <summary>
        /// Server tags matched by the ignored-tags expression are kept even if the merge dropped
        /// them, and Union removes duplicates. Existing ["manual","x"] with "manual" ignored and
        /// merged ["y"] gives ["manual","y"].
        /// </summary>
        private string[] HandleIgnoredTestCaseTags(string[] existingTags, string[] newTags)
        {
            if (_syncSettings.IgnoredTestCaseTags != null)
            {
                return existingTags
                            .Where(t => _syncSettings.IgnoredTestCaseTags.Evaluate(t))
                            .Union(newTags)
                            .ToArray();
            }
            else
            {
                return newTags;
            }
        }

        /// <summary>
        /// When an expression is configured, only local tags it accepts are synchronized; otherwise
        /// all of them are.
        /// </summary>
        private string[] HandleSupportedLocalTags(string[] newLocalTags)
        {
            if (_syncSettings.SupportedLocalTags != null)
            {
                return newLocalTags
                    .Where(t => _syncSettings.SupportedLocalTags.Evaluate(t))
                    .ToArray();
            }
            else
            {
                return newLocalTags;
            }
        }

        /// <summary>
        /// The transformation may return null for a tag, which drops it. The identical
        /// transformation skips the mapping altogether.
        /// </summary>
        private string[] HandleLocalToServerTagTransformation(string[] newLocalTags)
        {
            if (_syncSettings.TagTransformation is IdenticalTagTransformation)
            {
                return newLocalTags;
            }

            return newLocalTags
                .Select(t => _syncSettings.TagTransformation.FromGherkinTagToTfsTag(t))
                .Where(t => t != null)
                .ToArray();
        }

        /// <summary>
        /// Both null counts as equal, one null as unequal. Rows are flattened before comparing, so
        /// [[a,b],[c]] equals [[a],[b,c]].
        /// </summary>
        internal static bool ParameterizedTextsEqual(ParameterizedText[][] t1, ParameterizedText[][] t2)
        {
            if (t1 == null && t2 == null)
            {
                return true;
            }
            else if (t1 == null || t2 == null)
            {
                return false;
            }
            else
            {
                return t1.SelectMany(t => t).SequenceEqual(t2.SelectMany(t => t));
            }
        }

        /// <summary>
        /// Two null step parts are equal. Otherwise every listed field must match, with text and
        /// doc string compared by Equals and tables by flattened cells.
        /// </summary>
        internal static bool TestStepDataEqual(TestStepSourceData d1, TestStepSourceData d2)
        {
            if (d1 == null && d2 == null)
            {
                return true;
            }
            else if (d1 == null || d2 == null)
            {
                return false;
            }
            else
            {
                return
                    d1.IsInvalid == d2.IsInvalid &&
                    d1.Prefix == d2.Prefix &&
                    d1.Keyword == d2.Keyword &&
                    Equals(d1.Text, d2.Text) &&
                    Equals(d1.DocStringArgument, d2.DocStringArgument) &&
                    ParameterizedTextsEqual(d1.TableArgument, d2.TableArgument);
            }
        }

        /// <summary>
        /// The action and the expected result must both match for two steps to count as the same
        /// step in the diff.
        /// </summary>
        internal static bool TestStepEqual(TestStepData s1, TestStepData s2)
        {
            return TestStepDataEqual(s1.ActionStep, s2.ActionStep) &&
                   TestStepDataEqual(s1.ExpectedResultStep, s2.ExpectedResultStep);
        }
    }
}
