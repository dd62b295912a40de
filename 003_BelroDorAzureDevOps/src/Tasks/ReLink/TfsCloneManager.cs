/*
 * Maps test cases and test suites to the copies an Azure DevOps clone operation made of them, for
 * the clone operation chosen in the ReLink context. LoadCloneOperation fetches and validates the
 * operation, then builds a source-to-destination suite map: it tries the suite-clone API first
 * and, if that fails, falls back to per-suite link discovery. FindClones,
 * GetCloneOperationsFromTestCase and FindTestSuiteClone all rely on DiscoverWorkItemClones. It
 * follows "TF237027:" relation links, loads each target and keeps only targets whose first
 * revision comment names the work item as their source. FindCloneOfCloneOp then selects the clone
 * made by the wanted operation.
 */
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Integration.TestCaseManagement;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.Diff;
using BelroDor.AzureDevOps.TfsIntegration.Services;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    /// <summary>
    /// Uses _settings, _tracer, OpenTestCaseSynchronizer and GetLocalTestCaseSource from
    /// SynchronizerBase. Every service call here is synchronous. Service errors are caught as
    /// AggregateException and rethrown as BelroDorException, except where a lookup failure only
    /// means "no clone".
    /// </summary>
    public class TfsCloneManager : SynchronizerBase
    {
        /// <summary>
        /// Category passed to every LogDiag call in this class.
        /// </summary>
        private const string DiagCategory = "ReLink";
        private readonly IWorkItemTrackingHttpClient _workItemTrackingHttpClient;
        private readonly ITestPlanHttpClient _testPlanHttpClient;
        /// <summary>
        /// Supplies the CloneOperationId that FindClone matches clones against.
        /// </summary>
        private readonly ReLinkContext _reLinkContext;
        private readonly RelationTypes _relationTypes;
        private readonly AdoRelationsParser _adoRelationsParser;

        public TfsCloneManager(SyncSettings settings, TagServices tagServices, TestCaseManager testCaseManager, BelroDorTracer tracer, ActionDetector actionDetector, TestCaseFormatter testCaseFormatter, LocalTestCaseAnalyzerProvider localTestCaseAnalyzerProvider, ITestCaseSyncHashCalculator testCaseSyncHashCalculator, ITfsServiceProvider tfsServiceProvider, ReLinkContext reLinkContext, RelationTypes relationTypes, RemoteTestCaseParser remoteTestCaseParser, AdoRelationsParser adoRelationsParser)
            : base(settings, tagServices, testCaseManager, tracer, actionDetector, testCaseFormatter, localTestCaseAnalyzerProvider, testCaseSyncHashCalculator, remoteTestCaseParser)
        {
            _reLinkContext = reLinkContext;
            _relationTypes = relationTypes;
            _adoRelationsParser = adoRelationsParser;
            // Both clients are obtained once here and reused for every later request.
            _workItemTrackingHttpClient = tfsServiceProvider.GetWorkItemTrackingHttpClient();
            _testPlanHttpClient = tfsServiceProvider.GetTestPlanHttpClient();
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failing check throws: still queued or in
        /// progress, then failed, then a source plan from another project. A destination in another
        /// project only produces a warning. Both plans are then loaded and the suite map is built.
        /// </summary>
        public CloneOperationDetails LoadCloneOperation(CloneOperationIdentifier cloneOpId)
        {
            try
            {
                var cloneInformation = _testPlanHttpClient.GetCloneInformation(_settings.TeamProjectName, cloneOpId.GetExistingNumericId());
                _tracer.LogDiag(DiagCategory, GetCloneInformationSummary(cloneInformation));

                // Any state other than Queued, InProgress or Failed, such as a successful
                // completion, passes through to the project checks.
                if (cloneInformation.cloneOperationResponse.state == CloneOperationState.Queued ||
                    cloneInformation.cloneOperationResponse.state == CloneOperationState.InProgress)
                {
                    throw new BelroDorException($"The Clone Operation #{cloneOpId} is not completed yet. Please try again later.");
                }

                if (cloneInformation.cloneOperationResponse.state == CloneOperationState.Failed)
                {
                    throw new BelroDorException($"The Clone Operation #{cloneOpId} is failed. Please specify a successful Clone Operation.");
                }

                // The source plan must belong to the configured project because it is loaded below
                // using _settings.TeamProjectName.
                if (cloneInformation.sourceTestPlan.Project.Name != _settings.TeamProjectName)
                {
                    throw new BelroDorException($"The Clone Operation #{cloneOpId} is for project '{cloneInformation.sourceTestPlan.Project.Name}'. Please specify a Clone Operation that was made for project '{_settings.TeamProjectName}'.");
                }

                // A destination in another project is allowed, so the destination plan is loaded
                // below under its own project name rather than the configured one.
                if (cloneInformation.destinationTestPlan.Project.Name != _settings.TeamProjectName)
                {
                    _tracer.TraceWarning($"The destination Test Plan of the Clone Operation #{cloneOpId} is for project '{cloneInformation.destinationTestPlan.Project.Name}' different to the project '{_settings.TeamProjectName}' configured for BelroDor. Please check the remote project URL in the configuration file and update it if needed.");
                }

                var sourceTestPlan = _testPlanHttpClient.GetPlanById(_settings.TeamProjectName, TestPlanIdentifier.CreateExisting(cloneInformation.sourceTestPlan.Id).GetExistingNumericId());
                var destTestPlan = _testPlanHttpClient.GetPlanById(cloneInformation.destinationTestPlan.Project.Name, TestPlanIdentifier.CreateExisting(cloneInformation.destinationTestPlan.Id).GetExistingNumericId());

                // A null list becomes an empty array, and duplicates are removed so each suite is
                // looked up once; for example [5, 5, 7] becomes [5, 7].
                var sourceSuiteIds = cloneInformation.sourceTestPlan.suiteIds?.Distinct().ToArray() ?? Enumerable.Empty<int>().ToArray();

                var testSuiteClones = new Dictionary<TestSuiteConfigReference, TestSuiteConfigReference>();
                // The suite-clone path is tried only for a single source suite. The plan path,
                // which walks every source suite's clone links, runs whenever that attempt returns
                // false.
                if (!TryLoadTestSuiteClonesFromTestSuiteCloneOperation(cloneOpId, sourceSuiteIds, testSuiteClones))
                    LoadTestSuiteClonesFromTestPlanCloneOperation(cloneOpId, sourceSuiteIds, sourceTestPlan, destTestPlan, testSuiteClones);

                // SourceSuiteIds is built from the raw suiteIds, not from the deduplicated
                // sourceSuiteIds used for the lookups above.
                return new CloneOperationDetails
                {
                    Id = cloneOpId,
                    CompletionDate = cloneInformation.cloneOperationResponse.completionDate,
                    DestinationPlanId = TestPlanIdentifier.CreateExisting(cloneInformation.destinationTestPlan.Id),
                    DestinationPlanName = cloneInformation.destinationTestPlan.Name,
                    SourceSuiteIds = cloneInformation.sourceTestPlan.suiteIds?.Select(TestSuiteIdentifier.CreateExisting).ToArray() ?? Array.Empty<TestSuiteIdentifier>(),
                    TestSuiteClones = testSuiteClones,
                };
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is TestObjectNotFoundException))
            {
                // This filter is tested before the VssServiceException one, so the not-found
                // message wins when both kinds are present; the detail text still comes from the
                // first inner exception.
                throw new BelroDorException($"Clone Operation with id #{cloneOpId} could not be retrieved, because one of the related work items could not be found. This might be because the work item belongs to another project. Details: {ex.InnerExceptions.First().Message}", ex);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is VssServiceException))
            {
                throw new BelroDorException($"Clone Operation with id #{cloneOpId} could not be retrieved: {ex.InnerExceptions.First().Message}", ex);
            }
        }

        /// <summary>
        /// Returns the clone test case for the current clone operation, or null. artifactClones is
        /// null when there is no clone or no workItemClones map. Otherwise it maps each link of the
        /// local source test case whose work item has an entry in workItemClones to a link to the
        /// cloned work item.
        /// </summary>
        public TestCaseIdentifier FindClones(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, Dictionary<string, string> workItemClones, out Dictionary<ArtifactLink, ArtifactLink> artifactClones)
        {
            var testCaseSynchronizer = OpenTestCaseSynchronizer(testCaseId);
            var testCaseClone = FindClone(testCaseSynchronizer);

            if (testCaseClone == null || workItemClones == null)
            {
                artifactClones = null;
                return testCaseClone;
            }

            var sourceTestCase = GetLocalTestCaseSource(testCaseSyncContext);
            artifactClones = new Dictionary<ArtifactLink, ArtifactLink>();
            foreach (var link in sourceTestCase.Links)
            {
                // Keys are the string form of the identifier, so workItemClones must be keyed the
                // same way; for example, a link to "123" with {"123": "456"} maps a "__workItem"
                // link to 123 onto one to 456.
                var workItemIdentifier = link.WorkItemIdentifier.ToString();
                if (workItemClones.TryGetValue(workItemIdentifier, out var targetWorkItem))
                    artifactClones.Add(new ArtifactLink(workItemIdentifier, "__workItem", link.SourceTag, null, null),
                        new ArtifactLink(targetWorkItem, "__workItem", null, null, null));
            }
            return testCaseClone;
        }

        /// <summary>
        /// Returns the WorkItem stored in the test case's field tracker under "__adoWorkItem", or
        /// null when none is stored.
        /// </summary>
        private WorkItem GetTestCaseAdoWorkItem(TestCase testCase)
        {
            return testCase.FieldTracker.GetOrDefault<WorkItem>("__adoWorkItem", null);
        }

        /// <summary>
        /// Returns the clone whose parsed clone operation id equals the one in _reLinkContext. When
        /// there is none but other valid clones exist, it warns with their ids and operations so
        /// the user can pick the right operation.
        /// </summary>
        private TestCaseIdentifier FindClone(TestCaseSynchronizer testCaseSynchronizer)
        {
            var testCaseId = testCaseSynchronizer.Id;

            var cloneOpId = _reLinkContext.CloneOperationId;

            var clones = DiscoverWorkItemClones(testCaseId, GetTestCaseAdoWorkItem(testCaseSynchronizer.TestCase), TestCaseIdentifier.Factory);
            // DiscoverWorkItemClones yields lazily and FindCloneOfCloneOp stops at the first
            // match, so linked work items after the match are never fetched.
            var cloneOfCloneOp = FindCloneOfCloneOp(cloneOpId, clones, out var discoveredClones, out var _);

            if (cloneOfCloneOp != null)
                return cloneOfCloneOp;

            // When no clone matches, discoveredClones holds every valid clone found, because the
            // loop ran to the end.
            if (discoveredClones.Any())
                _tracer.TraceWarning($"No clone of Test Case #{testCaseId} found for Clone Operation #{cloneOpId}. Found clones: {string.Join(", ", discoveredClones.Select(c => $"{c.Item2} (Clone Op #{c.Item1})"))}");

            return null;
        }

        /// <summary>
        /// Enumerates all valid clones, which loads every linked candidate, and returns each
        /// distinct clone operation id that produced one.
        /// </summary>
        public CloneOperationIdentifier[] GetCloneOperationsFromTestCase(TestCaseIdentifier testCaseId)
        {
            var testCaseSynchronizer = OpenTestCaseSynchronizer(testCaseId);

            return DiscoverWorkItemClones(testCaseId, GetTestCaseAdoWorkItem(testCaseSynchronizer.TestCase), TestCaseIdentifier.Factory)
                .Select(c => c.Item1).Distinct().ToArray();
        }

        /// <summary>
        /// Turns a service error into a BelroDorException naming the work item type and id. Other
        /// exceptions propagate unchanged.
        /// </summary>
        private WorkItem GetWorkItem(WorkItemIdentifier id, WorkItemExpand expand = WorkItemExpand.None)
        {
            try
            {
                return _workItemTrackingHttpClient.GetWorkItem(id.GetExistingNumericId(), expand);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is VssServiceException))
            {
                throw new BelroDorException($"{id.WorkItemType} with id #{id} could not be retrieved. {ex.InnerExceptions.First().Message}", ex);
            }
        }

        /// <summary>
        /// Loads the candidate with its relations. A BelroDorException is logged and turned into
        /// null, so one unreadable link is skipped instead of stopping discovery.
        /// </summary>
        private WorkItem LoadWorkItemClone(WorkItemIdentifier cloneId)
        {
            try
            {
                return GetWorkItem(cloneId, WorkItemExpand.Relations);
            }
            catch (BelroDorException ex)
            {
                _tracer.LogDiag(DiagCategory, $"{cloneId.WorkItemType} clone #{cloneId} could not be found.", ex);
                return null;
            }
        }

        /// <summary>
        /// Parses the service's clone marker comment, which may appear anywhere in the text. For
        /// example, "TF237027: Created from clone operation. Clone Operation Id: 42 Source Work
        /// Item Id: 1001" yields (42, 1001). Blank or non-matching text yields null, and a digit
        /// run too large for int makes int.Parse throw OverflowException.
        /// </summary>
        private (CloneOperationIdentifier cloneOpId, TWorkItemId sourceWorkItemId)? GetCloneInformation<TWorkItemId>(string initialRevComment, WorkItemIdentifierFactory<TWorkItemId> identifierFactory)
            where TWorkItemId : WorkItemIdentifier
        {
            if (string.IsNullOrWhiteSpace(initialRevComment))
                return null;

            var regex = new Regex(@"TF237027: Created from clone operation. Clone Operation Id: (?<cloneOpId>\d+) Source Work Item Id: (?<sourceWorkItemId>\d+)");
            var match = regex.Match(initialRevComment);
            if (!match.Success)
                return null;

            return (cloneOpId: CloneOperationIdentifier.CreateExisting(int.Parse(match.Groups["cloneOpId"].Value)), sourceWorkItemId: identifierFactory.CreateExistingFromNumericId(int.Parse(match.Groups["sourceWorkItemId"].Value)));
        }

        /// <summary>
        /// Walks the clones in order and returns the identifier of the first one whose clone
        /// operation id equals cloneOpId (compared with ==), setting cloneWorkItem to that clone's
        /// WorkItem. The clones seen before the match are collected in discoveredClones. If nothing
        /// matches, it returns null, cloneWorkItem stays null and discoveredClones lists every
        /// clone.
        /// </summary>
        private TWorkItemId FindCloneOfCloneOp<TWorkItemId>(CloneOperationIdentifier cloneOpId, IEnumerable<(CloneOperationIdentifier cloneOperationId, TWorkItemId workItemIdentifier, WorkItem workItem)> clones, out List<(CloneOperationIdentifier, TWorkItemId)> discoveredClones, out WorkItem cloneWorkItem)
            where TWorkItemId : WorkItemIdentifier
        {
            cloneWorkItem = null;
            discoveredClones = new List<(CloneOperationIdentifier, TWorkItemId)>();
            foreach (var clone in clones)
            {
                if (clone.cloneOperationId == cloneOpId)
                {
                    cloneWorkItem = clone.workItem;

                    return clone.workItemIdentifier;
                }

                discoveredClones.Add((clone.cloneOperationId, clone.workItemIdentifier));
            }

            return null;
        }

        /// <summary>
        /// Requests one revision of the clone and returns the System.History text of the first
        /// revision the service gives back. It returns null when there is no revision or no history
        /// field; a non-string history value makes the cast throw.
        /// </summary>
        private string GetInitialRevisionComment(int workItemId)
        {
            var lastRev = _workItemTrackingHttpClient.GetRevisions(workItemId, top: 1, expand: WorkItemExpand.None).FirstOrDefault();
            if (lastRev == null)
                return null;


            if (!lastRev.Fields.TryGetValue("System.History", out var historyValue))
                return null;

            return (string)historyValue;
        }

        /// <summary>
        /// Lazy iterator: each candidate is fetched only when the caller asks for the next element.
        /// A candidate is skipped if it cannot be loaded, if it was created more than a day before
        /// the work item itself, if its first revision lacks the clone marker, or if the marker
        /// names a different source.
        /// </summary>
        private IEnumerable<(CloneOperationIdentifier cloneOperationId, TWorkItemId workItemIdentifier, WorkItem workItem)> DiscoverWorkItemClones<TWorkItemId>(TWorkItemId workItemId, WorkItem workItem, WorkItemIdentifierFactory<TWorkItemId> workItemIdentifierFactory)
            where TWorkItemId : WorkItemIdentifier

        {
            // Only work item links whose comment starts with the marker prefix are candidates.
            // They are tried from the highest target id down, and the target of each link is the
            // possible clone.
            var workItemLinks = _adoRelationsParser.ParseRelations(workItem).Where(l => l.IsWorkItemLink && l.Comment.StartsWith("TF237027:")).OrderByDescending(l => l.TargetIdentifier.GetExistingNumericId()).ToArray();

            var workItemCreatedDate = WorkItemHelper.GetCreatedDate(workItem);
            // One day of tolerance: if the work item was created at noon on day 10, a clone from
            // 13:00 on day 9 still qualifies, but one from 11:00 on day 9 is skipped.
            var cloneCreatedDateThreshold = workItemCreatedDate.AddDays(-1);

            foreach (var workItemLink in workItemLinks)
            {
                var cloneId = workItemIdentifierFactory.CreateFrom(workItemLink.TargetIdentifier);
                var cloneWi = LoadWorkItemClone(cloneId);
                if (cloneWi == null)
                    continue;

                var cloneCreatedDate = WorkItemHelper.GetCreatedDate(cloneWi);
                if (cloneCreatedDate < cloneCreatedDateThreshold)
                {
                    _tracer.LogDiag(DiagCategory, $"{workItemId.WorkItemType} clone #{cloneId} is older ({cloneCreatedDate}) then the {workItemId.WorkItemType} itself ({workItemCreatedDate}).");
                    continue;
                }

                // The clone's own first revision is read, because that is where the service
                // records which operation and source produced it.
                var initialRevComment = GetInitialRevisionComment(cloneWi.Id.Value);

                var createdFromCloneInfo = GetCloneInformation(initialRevComment, workItemIdentifierFactory);
                if (createdFromCloneInfo == null)
                {
                    _tracer.LogDiag(DiagCategory, $"{workItemId.WorkItemType} clone #{cloneId} is not a valid Azure DevOps clone (initial rev comment: {initialRevComment}).");
                    continue;
                }

                // A link with the marker can point at a clone of some other work item, so the
                // parsed source id must equal this work item's id.
                if (createdFromCloneInfo.Value.sourceWorkItemId != workItemId)
                {
                    _tracer.LogVerbose($"{workItemId.WorkItemType} clone #{cloneId} is not a clone of the linked {workItemId.WorkItemType}, but a clone of #{createdFromCloneInfo.Value.sourceWorkItemId}.");
                    continue;
                }

                // The clone operation id comes from the clone's revision comment, not from the
                // link.
                yield return (createdFromCloneInfo.Value.cloneOpId, cloneId, cloneWi);
            }
        }

        /// <summary>
        /// Returns true only for a single source suite whose suite-clone record exists and has the
        /// same source suite id. A service error, a missing source or destination suite, or more
        /// than one source suite returns false so the caller uses the plan-based path.
        /// </summary>
        private bool TryLoadTestSuiteClonesFromTestSuiteCloneOperation(CloneOperationIdentifier cloneOpId, int[] sourceSuiteIds, Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClones)
        {
            if (sourceSuiteIds.Length != 1)
                return false;

            try
            {
                var suiteCloneInformation = _testPlanHttpClient.GetTestCaseCloneInformation(_settings.TeamProjectName, cloneOpId.GetExistingNumericId());

                if (suiteCloneInformation.sourceTestSuite == null || suiteCloneInformation.destinationTestSuite == null)
                    return false;

                // The summary is built only after both suites are known to be non-null, since it
                // reads both.
                _tracer.LogDiag(DiagCategory, GetSuiteCloneInformationSummary(suiteCloneInformation));

                // The mapping is added before the source id is compared, so it is already in the
                // dictionary when the comparison below returns false.
                testSuiteClones.Add(new TestSuiteConfigReference(suiteCloneInformation.sourceTestSuite.Name, TestSuiteIdentifier.CreateExisting(suiteCloneInformation.sourceTestSuite.Id)),
                    new TestSuiteConfigReference(suiteCloneInformation.destinationTestSuite.Name, TestSuiteIdentifier.CreateExisting(suiteCloneInformation.destinationTestSuite.Id)));

                return suiteCloneInformation.sourceTestSuite.Id == sourceSuiteIds[0];
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Any(e => e is VssServiceException))
            {
                _tracer.LogDiag(DiagCategory, $"Failed attempt to load Test Suite Clone operation.", ex);

                return false;
            }
        }

        /// <summary>
        /// Each suite work item is loaded with relations so its clone links can be followed. Its
        /// title becomes the source reference name. A load failure throws BelroDorException, which
        /// is not caught here. Suites with no clone are only logged and left out of the map.
        /// </summary>
        private void LoadTestSuiteClonesFromTestPlanCloneOperation(CloneOperationIdentifier cloneOpId, int[] sourceSuiteIds, TestPlan sourceTestPlan, TestPlan destinationTestPlan, Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClones)
        {
            foreach (var sourceSuiteId in sourceSuiteIds)
            {
                var suiteSourceId = TestSuiteIdentifier.CreateExisting(sourceSuiteId);
                var suiteWorkItem = GetWorkItem(suiteSourceId, WorkItemExpand.Relations);
                var sourceTestSuiteConfigRef = new TestSuiteConfigReference(WorkItemHelper.GetTitle(suiteWorkItem), suiteSourceId);

                var destinationTestSuiteConfigRef = FindTestSuiteClone(cloneOpId, suiteSourceId, suiteWorkItem, sourceTestPlan, destinationTestPlan);
                if (destinationTestSuiteConfigRef != null)
                    testSuiteClones.Add(sourceTestSuiteConfigRef, destinationTestSuiteConfigRef);
                else
                    _tracer.LogVerbose($"Unable to locate clone for suite #{suiteSourceId}");
            }
        }

        /// <summary>
        /// Produces a multi-line diagnostic text; TrimEnd drops the final line break added by
        /// AppendLine.
        /// </summary>
        private string GetCloneInformationSummary(CloneTestPlanOperationInformation cloneInformation)
        {
            var info = new StringBuilder();
            info.AppendLine("Retrieved Clone Operation information:");
            info.AppendLine($"  State: {cloneInformation.cloneOperationResponse.state}");
            info.AppendLine($"  Creation Date: {cloneInformation.cloneOperationResponse.creationDate}");
            info.AppendLine($"  Completion Date: {cloneInformation.cloneOperationResponse.completionDate}");
            info.AppendLine($"  Source Test Plan: #{cloneInformation.sourceTestPlan.Id} ({cloneInformation.sourceTestPlan.Name}), Project: {cloneInformation.sourceTestPlan.Project.Name}");
            info.AppendLine($"  Destination Test Plan: #{cloneInformation.destinationTestPlan.Id} ({cloneInformation.destinationTestPlan.Name}), Project: {cloneInformation.destinationTestPlan.Project.Name}");
            // A null suiteIds is printed as empty because it is replaced by an empty sequence
            // before string.Join.
            info.AppendLine("  Source Suite IDs: " + string.Join(", ", cloneInformation.sourceTestPlan.suiteIds ?? Enumerable.Empty<int>()));

            return info.ToString().TrimEnd();
        }

        /// <summary>
        /// Only called once both sourceTestSuite and destinationTestSuite are known to be non-null.
        /// </summary>
        private string GetSuiteCloneInformationSummary(CloneTestCaseOperationInformation cloneInformation)
        {
            var info = new StringBuilder();
            info.AppendLine("Retrieved Suite Clone Operation information:");
            info.AppendLine($"  State: {cloneInformation.cloneOperationResponse.state}");
            info.AppendLine($"  Creation Date: {cloneInformation.cloneOperationResponse.creationDate}");
            info.AppendLine($"  Completion Date: {cloneInformation.cloneOperationResponse.completionDate}");
            info.AppendLine($"  Source Test Suite: #{cloneInformation.sourceTestSuite.Id} ({cloneInformation.sourceTestSuite.Name}), Project: {cloneInformation.sourceTestSuite.Project.Name}");
            info.AppendLine($"  Destination Test Suite: #{cloneInformation.destinationTestSuite.Id} ({cloneInformation.destinationTestSuite.Name}), Project: {cloneInformation.destinationTestSuite.Project.Name}");
            info.AppendLine("  Test Case IDs: " + string.Join(", ", cloneInformation.sourceTestSuite.testCaseIds));

            return info.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns the destination reference for one source suite, or null when no clone for this
        /// operation is found. The name comes from the title of the clone work item.
        /// </summary>
        private TestSuiteConfigReference FindTestSuiteClone(CloneOperationIdentifier cloneOpId, TestSuiteIdentifier testSuiteIdentifier, WorkItem testSuiteWorkItem, TestPlan sourceTestPlan, TestPlan destinationTestPlan)
        {
            // A root suite copied into a different plan is mapped straight to that plan's root
            // suite, without following any clone links.
            if (testSuiteIdentifier.GetNumericId() == sourceTestPlan.RootSuite.Id && // cloned suite is a root suite
                sourceTestPlan.Id != destinationTestPlan.Id) // cloned from a different test plan
                return new TestSuiteConfigReference(destinationTestPlan.RootSuite.Name, TestSuiteIdentifier.CreateExisting(destinationTestPlan.RootSuite.Id));

            // Same link-based discovery as for test cases, with suite identifiers created through
            // the suite factory.
            var clones = DiscoverWorkItemClones(testSuiteIdentifier, testSuiteWorkItem, TestSuiteIdentifier.Factory);
            var cloneOfCloneOp = FindCloneOfCloneOp(cloneOpId, clones, out var discoveredClones, out var cloneWorkItem);

            return cloneOfCloneOp != null ? new TestSuiteConfigReference(WorkItemHelper.GetTitle(cloneWorkItem), cloneOfCloneOp) : null;
        }
    }
}
