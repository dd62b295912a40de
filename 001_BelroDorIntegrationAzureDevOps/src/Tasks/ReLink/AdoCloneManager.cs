/*
 * Resolves Azure DevOps clone operations so that links can be moved from original work items to
 * their clones. LoadCloneOperation checks a completed test plan clone operation and builds a map
 * from source suites to cloned suites. FindClones and GetCloneOperationsFromTestCase find a test
 * case's clones through DiscoverWorkItemClones. That method follows relations whose comment starts
 * with "TF237027:", loads each linked item, skips items created too early, and confirms a clone by
 * parsing the history comment of its first revision. The clone operation to match is read from the
 * shared ReLink context, so that context must be set before FindClones runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BelroDor.Utils;
using BelroDor.Tracing;
using BelroDor.IO;
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Integration.AzureDevOps.RestApi;
using BelroDor.Integration.TestCaseManagement;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.TestManagement.TestPlanning.WebApi;
using CloneOperationState = Microsoft.TeamFoundation.TestManagement.WebApi.CloneOperationState;
using TestObjectNotFoundException = Microsoft.TeamFoundation.TestManagement.WebApi.TestObjectNotFoundException;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    /// <summary>
    /// A synchronizer that only reads: it queries clone operations and clone relations and creates
    /// or changes nothing in Azure DevOps.
    /// </summary>
    public class AdoCloneManager : SynchronizerBase
    {
        /// <summary>
        /// Supplies the requested clone operation id that FindClone matches against.
        /// </summary>
        private ReLinkContext _reLinkContext;
        /// <summary>
        /// Turns a work item's relations into links that DiscoverWorkItemClones filters by comment.
        /// </summary>
        private AdoRelationsParser _adoRelationsParser;

        /// <summary>
        /// Both clients are taken from the connection once in the constructor and reused for every
        /// request.
        /// </summary>
        private readonly IWorkItemTrackingHttpClient _workItemTrackingHttpClient;
        private readonly ITestPlanHttpClient _testPlanHttpClient;

        public AdoCloneManager(
            BelroDorSettings settings,
            TagServices tagServices,
            IManagedWorkItemSynchronizerManager synchronizerManager,
            BelroDorTracer tracer,
            ActionDetector actionDetector,
            ITestCaseFormatter testCaseFormatter,
            LocalArtifactAnalyzerProvider localArtifactAnalyzerProvider,
            ISyncHashCalculator syncHashCalculator,
            IAdoConnection adoConnection,
            ReLinkContext _reLinkContext,
            IRemoteTestCaseParser remoteTestCaseParser,
            AdoRelationsParser _adoRelationsParser,
            RelationTypes relationTypes,
            IFileSystem fileSystem)
            : base(
                  settings,
                  tagServices,
                  synchronizerManager,
                  tracer,
                  actionDetector,
                  testCaseFormatter,
                  localArtifactAnalyzerProvider,
                  syncHashCalculator,
                  remoteTestCaseParser,
                  relationTypes,
                  fileSystem)
        {
            // The parameters have the same names as the fields, so "this." is needed to assign the
            // fields instead of the parameters to themselves.
            this._reLinkContext = _reLinkContext;
            this._adoRelationsParser = _adoRelationsParser;

            _workItemTrackingHttpClient = adoConnection.GetWorkItemTrackingHttpClient();
            _testPlanHttpClient = adoConnection.GetTestPlanHttpClient();
        }

        /// <summary>
        /// Checks that the operation is finished, succeeded and came from the configured project,
        /// then loads both plans and fills the suite clone map. Only AggregateExceptions that wrap
        /// the listed exception types are turned into BelroDorExceptions; anything else passes
        /// through unchanged.
        /// </summary>
        public CloneOperationDetails LoadCloneOperation(CloneOperationIdentifier cloneOpId)
        {
            try
            {
                CloneTestPlanOperationInformation cloneInformation =
                    _testPlanHttpClient.GetCloneInformation(Settings.RemoteProjectName, cloneOpId.GetExistingNumericId());

                Tracer.LogDiag("ReLink", GetCloneInformationSummary(cloneInformation));

                // Queued and in-progress operations are rejected because their clones may not
                // exist yet.
                if (cloneInformation.cloneOperationResponse.state == CloneOperationState.InProgress ||
                    cloneInformation.cloneOperationResponse.state == CloneOperationState.Queued)
                {
                    throw new BelroDorException(ErrorCode.CLOPN_IN_PROGRESS,
                        $"The Clone Operation #{cloneOpId} is not completed yet. Please try again later.");
                }

                if (cloneInformation.cloneOperationResponse.state == CloneOperationState.Failed)
                {
                    throw new BelroDorException(ErrorCode.CLOPN_IS_FAILED,
                        $"The Clone Operation #{cloneOpId} is failed. Please specify a successful Clone Operation.");
                }

                // A source plan from another project is an error, since suites and test cases are
                // looked up in the configured project.
                if (cloneInformation.sourceTestPlan.Project.Name != Settings.RemoteProjectName)
                {
                    throw new BelroDorException(ErrorCode.CLOPN_WRONG_PROJECT,
                        $"The Clone Operation #{cloneOpId} is for project '{cloneInformation.sourceTestPlan.Project.Name}'. Please specify a Clone Operation that was made for project '{Settings.RemoteProjectName}'.");
                }

                // A destination in another project is only a warning; the destination plan is then
                // fetched with its own project name.
                if (cloneInformation.destinationTestPlan.Project.Name != Settings.RemoteProjectName)
                {
                    Tracer.TraceWarning(WarningCode.CLOPN_DEST_WRONG_PROJECT,
                        $"The destination Test Plan of the Clone Operation #{cloneOpId} is for project '{cloneInformation.sourceTestPlan.Project.Name}' different to the project '{Settings.RemoteProjectName}' configured for BelroDor. Please check the remote project URL in the configuration file and update it if needed.");
                }

                var sourceTestPlanId = TestPlanIdentifier.CreateExisting(cloneInformation.sourceTestPlan.Id);
                var sourceTestPlan = _testPlanHttpClient.GetPlanById(Settings.RemoteProjectName, sourceTestPlanId.GetExistingNumericId());

                var destinationTestPlanId = TestPlanIdentifier.CreateExisting(cloneInformation.destinationTestPlan.Id);
                var destinationTestPlan = _testPlanHttpClient.GetPlanById(cloneInformation.destinationTestPlan.Project.Name, destinationTestPlanId.GetExistingNumericId());

                // Duplicate suite ids are removed and a null list becomes empty, so the suite
                // loaders see each suite once and never get null.
                var sourceSuiteIds = (cloneInformation.sourceTestPlan.suiteIds?.Distinct() ?? Enumerable.Empty<int>()).ToArray();

                var testSuiteClones = new Dictionary<TestSuiteConfigReference, TestSuiteConfigReference>();
                // The suite clone operation API is tried first; when it returns false, every
                // source suite is resolved through its clone relations instead.
                if (!TryLoadTestSuiteClonesFromTestSuiteCloneOperation(cloneOpId, sourceSuiteIds, testSuiteClones))
                {
                    LoadTestSuiteClonesFromTestPlanCloneOperation(cloneOpId, sourceSuiteIds, sourceTestPlan, destinationTestPlan, testSuiteClones);
                }

                // SourceSuiteIds is built from the raw suiteIds list, not from the distinct array
                // used above.
                return new CloneOperationDetails
                {
                    Id = cloneOpId,
                    CompletionDate = cloneInformation.cloneOperationResponse.completionDate,
                    DestinationPlanId = TestPlanIdentifier.CreateExisting(cloneInformation.destinationTestPlan.Id),
                    DestinationPlanName = cloneInformation.destinationTestPlan.Name,
                    SourceSuiteIds = cloneInformation.sourceTestPlan.suiteIds?.Select(TestSuiteIdentifier.CreateExisting).ToArray() ?? Array.Empty<TestSuiteIdentifier>(),
                    TestSuiteClones = testSuiteClones
                };
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is TestObjectNotFoundException))
            {
                // This clause comes first so that a missing test object gets its own error code
                // even when other inner exceptions would match the VssException clause below.
                throw new BelroDorException(ErrorCode.CLOPN_FIND_WI_FAILED,
                    $"Clone Operation with id #{cloneOpId} could not be retrieved, because one of the related work items could not be found. This might be because the work item belongs to another project. Details: {ae.InnerExceptions.First().Message}", ae);
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                throw new BelroDorException(ErrorCode.CLOPN_LOAD_FAILED,
                    $"Clone Operation with id #{cloneOpId} could not be retrieved: {ae.InnerExceptions.First().Message}", ae);
            }
        }

        /// <summary>
        /// Returns the clone of the test case made by the requested operation. When both a clone
        /// and a work item clone map exist, it also pairs each linked work item with its clone.
        /// Example: the map {"101": "205"} and a link to 101 with tag T give ResourceLink("101",
        /// "__workItem", tag T) → ResourceLink("205", "__workItem"). resourceClones is null
        /// whenever either the clone or the map is missing.
        /// </summary>
        public TestCaseIdentifier FindClones(ArtifactSyncContext artifactSyncContext, TestCaseIdentifier testCaseId, Dictionary<string, string> workItemClones, out Dictionary<ResourceLink, ResourceLink> resourceClones)
        {
            var testCaseSynchronizer = OpenTestCaseSynchronizer(testCaseId);
            var testCaseCloneId = FindClone(testCaseSynchronizer);
            if (testCaseCloneId == null || workItemClones == null)
            {
                resourceClones = null;
                return testCaseCloneId;
            }

            var artifactSyncData = GetArtifactSyncData(artifactSyncContext);
            resourceClones = new Dictionary<ResourceLink, ResourceLink>();

            // Links whose work item id is not a key in workItemClones are left out of
            // resourceClones.
            foreach (var link in artifactSyncData.Links)
            {
                var sourceId = link.WorkItemIdentifier.ToString();
                if (workItemClones.TryGetValue(sourceId, out var cloneIdStr))
                {
                    // The source link keeps the original link's tag; the clone link is built
                    // without one.
                    var sourceLink = new ResourceLink(sourceId, "__workItem", null, null, link.SourceTag);
                    var cloneLink = new ResourceLink(cloneIdStr, "__workItem");
                    resourceClones.Add(sourceLink, cloneLink);
                }
            }

            return testCaseCloneId;
        }
        
        private WorkItem GetTestCaseAdoWorkItem(ManagedWorkItem testCase)
        {
            // Reads the Azure DevOps work item stored in the field tracker under "__adoWorkItem",
            // or null if it is not there.
            return testCase.FieldTracker.GetOrDefault<WorkItem>("__adoWorkItem", null);
        }

        /// <summary>
        /// Matches the discovered clones against the requested operation id and returns null when
        /// none matches.
        /// </summary>
        private TestCaseIdentifier FindClone(ManagedWorkItemSynchronizer testCaseSynchronizer)
        {
            var testCaseId = testCaseSynchronizer.Id.AsTestCaseIdentifier();

            var requestedCloneOpId = _reLinkContext.CloneOperationId;
            
            var belroDorClones = DiscoverWorkItemClones(testCaseId, GetTestCaseAdoWorkItem(testCaseSynchronizer.WorkItem), TestCaseIdentifier.Factory);

            // DiscoverWorkItemClones is lazy and FindCloneOfCloneOp stops at the first match, so
            // relations after the match are never loaded or checked.
            var cloneId = FindCloneOfCloneOp(requestedCloneOpId, belroDorClones, out var discoveredClones, out var cloneWorkItem);
            if (cloneId != null)
            {
                return cloneId;
            }

            // The warning appears only when clones from other operations were found, which helps
            // the user spot a wrong operation id.
            if (discoveredClones.Any())
            {
                Tracer.TraceWarning(WarningCode.CLOPN_CLONE_WORKITEM_NOT_FOUND,
                    $"No clone of Test Case #{testCaseId} found for Clone Operation #{requestedCloneOpId}. Found clones: {string.Join(", ", discoveredClones.Select(c => $"{c.Item2} (Clone Op #{c.Item1})"))}");
            }

            return null;
        }

        /// <summary>
        /// Enumerates every clone of the test case, which loads each related clone work item, and
        /// returns each operation id once.
        /// </summary>
        public CloneOperationIdentifier[] GetCloneOperationsFromTestCase(TestCaseIdentifier testCaseId)
        {
            var testCaseSynchronizer = OpenTestCaseSynchronizer(testCaseId);

            var clones = DiscoverWorkItemClones(testCaseId, GetTestCaseAdoWorkItem(testCaseSynchronizer.WorkItem), TestCaseIdentifier.Factory);

            return clones.Select(c => c.Item1).Distinct().ToArray();
        }

        /// <summary>
        /// Converts an AggregateException that wraps a VssException into a BelroDorException with
        /// the work item type and id; other exceptions are not caught.
        /// </summary>
        private WorkItem GetWorkItem(WorkItemIdentifier id, WorkItemExpand expand = WorkItemExpand.None)
        {
            try
            {
                return _workItemTrackingHttpClient.GetWorkItem(id.GetExistingNumericId(), expand);
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                throw new BelroDorException(ErrorCode.CLOPN_GET_WI_FAILED,
                    $"{id.WorkItemType} with id #{id} could not be retrieved. {ae.InnerExceptions.First().Message}", ae);
            }
        }
        /// <summary>
        /// Loads a candidate clone with its relations and returns null when it cannot be retrieved,
        /// so discovery skips that relation instead of failing.
        /// </summary>
        private WorkItem LoadWorkItemClone(WorkItemIdentifier cloneId)
        {
            try
            {
                return GetWorkItem(cloneId, WorkItemExpand.Relations);
            }
            catch (BelroDorException ae)
            {
                Tracer.LogDiag("ReLink", $"{cloneId.WorkItemType} clone #{cloneId} could not be found.", ae);
                return null;
            }
        }

        /// <summary>
        /// Reads the operation id and source work item id from a clone's first revision comment.
        /// Example: "...Clone Operation Id: 42 Source Work Item Id: 1001" gives (operation 42, id
        /// 1001). Returns null for a blank comment or when the pattern does not match. int.Parse
        /// throws if a digit run is too large for an int.
        /// </summary>
        private (CloneOperationIdentifier, TWorkItemId)? GetCloneInformation<TWorkItemId>(string initialRevComment, WorkItemIdentifierFactory<TWorkItemId> identifierFactory)
            where TWorkItemId : WorkItemIdentifier
        {
            if (string.IsNullOrWhiteSpace(initialRevComment))
            {
                return null;
            }

            var cloneInfoMatch = Regex.Match(initialRevComment, @"TF237027: Created from clone operation. Clone Operation Id: (?<cloneOpId>\d+) Source Work Item Id: (?<sourceWorkItemId>\d+)");
            if (!cloneInfoMatch.Success)
            {
                return null;
            }

            int cloneOpId = int.Parse(cloneInfoMatch.Groups["cloneOpId"].Value);
            string workItemId = cloneInfoMatch.Groups["sourceWorkItemId"].Value;

            // The source id is built with the caller's factory so it has the same identifier type
            // as the work item it is compared with.
            return (CloneOperationIdentifier.CreateExisting(cloneOpId), identifierFactory.CreateExistingFromNumericId(int.Parse(workItemId)));
        }

        /// <summary>
        /// Returns the id of the first entry whose clone operation equals cloneOpId, and hands back
        /// its loaded work item. Entries checked before the match are collected in
        /// discoveredClones. If nothing matches, it returns null, cloneWorkItem stays null and
        /// discoveredClones holds every entry.
        /// </summary>
        private TWorkItemId FindCloneOfCloneOp<TWorkItemId>(
            CloneOperationIdentifier cloneOpId,
            IEnumerable<(CloneOperationIdentifier cloneOpId, TWorkItemId id, WorkItem workItem)> clones,
            out List<(CloneOperationIdentifier cloneOpId, TWorkItemId id)> discoveredClones,
            out WorkItem cloneWorkItem)
        
            where TWorkItemId : WorkItemIdentifier
        {
            cloneWorkItem = null;
            discoveredClones = new List<(CloneOperationIdentifier cloneOpId, TWorkItemId id)>();

            foreach (var cloneEntry in clones)
            {
                if (cloneEntry.cloneOpId == cloneOpId)
                {
                    cloneWorkItem = cloneEntry.workItem;
                    return cloneEntry.id;
                }

                discoveredClones.Add((cloneEntry.cloneOpId, cloneEntry.id));
            }

            return null;
        }
        
        /// <summary>
        /// Fetches revisions starting at revision 1 and reads the "System.History" field of the
        /// first one. Returns null when there is no revision or the field is absent.
        /// </summary>
        private string GetInitialRevisionComment(int workItemId)
        {
            var initialValid = _workItemTrackingHttpClient.GetRevisions(workItemId, WorkItemExpand.None, startAtRev: 1, pageSize: 0).FirstOrDefault();
            if (initialValid == null)
            {
                return null;
            }

            if (!initialValid.Fields.TryGetValue("System.History", out var titleObj))
            {
                return null;
            }

            return (string)titleObj;
        }
        
        /// <summary>
        /// A lazy iterator that yields one entry per confirmed clone. Each candidate costs a work
        /// item request and a revision request, so callers that stop early save those calls.
        /// </summary>
        private IEnumerable<(CloneOperationIdentifier cloneOpId, TWorkItemId id, WorkItem workItem)> DiscoverWorkItemClones<TWorkItemId>(TWorkItemId workItemId, WorkItem workItem, WorkItemIdentifierFactory<TWorkItemId> workItemIdentifierFactory)
            where TWorkItemId : WorkItemIdentifier
        {
            // Only work item links whose comment starts with the TF237027 marker are candidates.
            // They are ordered by target id from highest to lowest, so among several clones from
            // the same operation, the one with the highest id is found first.
            var relations = _adoRelationsParser
                .ParseRelations(workItem)
                .Where(l => l.IsWorkItemLink && l.Comment.StartsWith("TF237027:"))
                .OrderByDescending(l => l.TargetIdentifier.GetExistingNumericId())
                .ToArray();

            var workItemCreatedDate = WorkItemHelper.GetCreatedDate(workItem);
            // The threshold is one day before the original was created. Example: an original
            // created at noon on day 10 rejects any linked item created before noon on day 9.
            var cloneCreatedDateThreshold = workItemCreatedDate.AddDays(-1);

            foreach (var relation in relations)
            {
                var cloneId = workItemIdentifierFactory.CreateFrom(relation.TargetIdentifier);

                var cloneWorkItem = LoadWorkItemClone(cloneId);
                if (cloneWorkItem == null)
                {
                    continue;
                }

                var cloneCreatedDate = WorkItemHelper.GetCreatedDate(cloneWorkItem);
                if (cloneCreatedDate < cloneCreatedDateThreshold)
                {
                    Tracer.LogDiag("ReLink", $"{workItemId.WorkItemType} clone #{cloneId} is older ({cloneCreatedDate}) then the {workItemId.WorkItemType} itself ({workItemCreatedDate}).");
                    continue;
                }

                // The clone's own first revision is checked, because the relation comment alone
                // does not give the operation id in a form the code uses.
                var initialRevComment = GetInitialRevisionComment(cloneWorkItem.Id.Value);
                
                var cloneInfo = GetCloneInformation(initialRevComment, workItemIdentifierFactory);
                
                if (cloneInfo == null)
                {
                    Tracer.LogDiag("ReLink", $"{workItemId.WorkItemType} clone #{cloneId} is not a valid Azure DevOps clone (initial rev comment: {initialRevComment}).");
                    continue;
                }

                // The comment must name this work item as the source; a relation can point to a
                // clone of some other work item.
                if (cloneInfo.Value.Item2 != workItemId)
                {
                    Tracer.LogVerbose($"{workItemId.WorkItemType} clone #{cloneId} is not a clone of the linked {workItemId.WorkItemType}, but a clone of #{cloneInfo.Value.Item2}.");
                    continue;
                }

                yield return (cloneInfo.Value.Item1, cloneId, cloneWorkItem);
            }
        }

        /// <summary>
        /// Used only when there is exactly one source suite. It asks the test case clone API for
        /// the same operation id and stores the source→destination suite pair it reports. That pair
        /// is added before the final check, so it stays in the dictionary even when the source
        /// suite id differs and false is returned.
        /// </summary>
        private bool TryLoadTestSuiteClonesFromTestSuiteCloneOperation(CloneOperationIdentifier cloneOpId, int[] sourceSuiteIds, Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClones)
        {
            if (sourceSuiteIds.Length != 1)
            {
                return false;
            }

            try
            {
                CloneTestCaseOperationInformation cloneInformation =
                    _testPlanHttpClient.GetTestCaseCloneInformation(Settings.RemoteProjectName, cloneOpId.GetExistingNumericId());
                
                Tracer.LogDiag("ReLink", GetSuiteCloneInformationSummary(cloneInformation));
                
                // A missing source or destination suite means the operation is not a suite clone;
                // false sends the caller to the relation-based lookup.
                if (cloneInformation.sourceTestSuite == null || cloneInformation.destinationTestSuite == null)
                {
                    return false;
                }

                testSuiteClones.Add(
                    new TestSuiteConfigReference(cloneInformation.sourceTestSuite.Name, TestSuiteIdentifier.CreateExisting(cloneInformation.sourceTestSuite.Id)),
                    new TestSuiteConfigReference(cloneInformation.destinationTestSuite.Name, TestSuiteIdentifier.CreateExisting(cloneInformation.destinationTestSuite.Id)));
                return cloneInformation.sourceTestSuite.Id == sourceSuiteIds[0];
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any(e => e is VssException))
            {
                // Failure here is expected for test plan clone operations, so it is logged only as
                // a diagnostic and the caller falls back.
                Tracer.LogDiag("ReLink", "Failed attempt to load Test Suite Clone operation.", ae);
                return false;
            }
        }

        /// <summary>
        /// Resolves each source suite separately. Each suite is loaded with its relations because
        /// DiscoverWorkItemClones parses them. A suite that cannot be loaded throws a
        /// BelroDorException, which ends the whole LoadCloneOperation; a suite with no clone found
        /// is only logged.
        /// </summary>
        private void LoadTestSuiteClonesFromTestPlanCloneOperation(
            CloneOperationIdentifier cloneOpId,
            int[] sourceSuiteIds,
            TestPlan sourceTestPlan,
            TestPlan destinationTestPlan,
            Dictionary<TestSuiteConfigReference, TestSuiteConfigReference> testSuiteClones)
        {
            foreach (var sourceSuiteId in sourceSuiteIds)
            {
                var testSuiteIdentifier = TestSuiteIdentifier.CreateExisting(sourceSuiteId);
                var testSuite = GetWorkItem(testSuiteIdentifier, WorkItemExpand.Relations);

                var sourceSuiteConfig = new TestSuiteConfigReference(WorkItemHelper.GetTitle(testSuite), testSuiteIdentifier);
                
                var cloneTestSuiteConfig = FindTestSuiteClone(cloneOpId, testSuiteIdentifier, testSuite, sourceTestPlan, destinationTestPlan);
                if (cloneTestSuiteConfig != null)
                {
                    testSuiteClones.Add(sourceSuiteConfig, cloneTestSuiteConfig);
                }
                else
                {
                    Tracer.LogVerbose($"Unable to locate clone for suite #{testSuiteIdentifier}");
                }
            }
        }

        /// <summary>
        /// Builds a multi-line diagnostic summary of the plan clone operation; TrimEnd removes the
        /// final line break added by AppendLine.
        /// </summary>
        private string GetCloneInformationSummary(CloneTestPlanOperationInformation cloneInformation)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Retrieved Clone Operation information:");
            sb.AppendLine($"  State: {cloneInformation.cloneOperationResponse.state}");
            sb.AppendLine($"  Creation Date: {cloneInformation.cloneOperationResponse.creationDate}");
            sb.AppendLine($"  Completion Date: {cloneInformation.cloneOperationResponse.completionDate}");
            sb.AppendLine($"  Source Test Plan: #{cloneInformation.sourceTestPlan.Id} ({cloneInformation.sourceTestPlan.Name}), Project: {cloneInformation.sourceTestPlan.Project.Name}");
            sb.AppendLine($"  Destination Test Plan: #{cloneInformation.destinationTestPlan.Id} ({cloneInformation.destinationTestPlan.Name}), Project: {cloneInformation.destinationTestPlan.Project.Name}");
            // Casting to IEnumerable<int> lets the ?? fall back to an empty sequence when suiteIds
            // is null.
            sb.AppendLine($"  Source Suite IDs: {string.Join(", ", (IEnumerable<int>)cloneInformation.sourceTestPlan.suiteIds ?? Enumerable.Empty<int>())}");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Uses null-conditional access on both suites because this summary is logged before the
        /// null check in TryLoadTestSuiteClonesFromTestSuiteCloneOperation.
        /// </summary>
        private string GetSuiteCloneInformationSummary(CloneTestCaseOperationInformation cloneInformation)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Retrieved Suite Clone Operation information:");
            sb.AppendLine($"  State: {cloneInformation.cloneOperationResponse.state}");
            sb.AppendLine($"  Creation Date: {cloneInformation.cloneOperationResponse.creationDate}");
            sb.AppendLine($"  Completion Date: {cloneInformation.cloneOperationResponse.completionDate}");
            sb.AppendLine($"  Source Test Suite: #{cloneInformation.sourceTestSuite?.Id} ({cloneInformation.sourceTestSuite?.Name}), Project: {cloneInformation.sourceTestSuite?.Project.Name}");
            sb.AppendLine($"  Destination Test Suite: #{cloneInformation.destinationTestSuite?.Id} ({cloneInformation.destinationTestSuite?.Name}), Project: {cloneInformation.destinationTestSuite?.Project.Name}");
            sb.AppendLine($"  Test Case IDs: {string.Join(", ", (IEnumerable<int>)cloneInformation.sourceTestSuite?.testCaseIds ?? Enumerable.Empty<int>())}");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Finds the suite in the destination plan that corresponds to a source suite, or returns
        /// null. The root suite is mapped directly; any other suite is found through its clone
        /// relations for the same operation.
        /// </summary>
        private TestSuiteConfigReference FindTestSuiteClone(CloneOperationIdentifier cloneOpId, TestSuiteIdentifier testSuiteIdentifier, WorkItem testSuiteWorkItem, TestPlan sourceTestPlan, TestPlan destinationTestPlan)
        {
            // When the source plan's root suite is cloned into another plan, it maps to that
            // plan's root suite without relation lookups. When both plans are the same, the normal
            // discovery runs.
            if (testSuiteIdentifier.GetNumericId() == sourceTestPlan.RootSuite.Id && sourceTestPlan.Id != destinationTestPlan.Id)
            {
                return new TestSuiteConfigReference(destinationTestPlan.RootSuite.Name, TestSuiteIdentifier.CreateExisting(destinationTestPlan.RootSuite.Id));
            }
            
            var clones = DiscoverWorkItemClones(testSuiteIdentifier, testSuiteWorkItem, TestSuiteIdentifier.Factory);
            
            var cloneId = FindCloneOfCloneOp(cloneOpId, clones, out var discoveredClones, out var cloneWorkItem);
            if (cloneId != null)
            {
                // The clone's title comes from the work item loaded during discovery, so no
                // further request is made.
                return new TestSuiteConfigReference(WorkItemHelper.GetTitle(cloneWorkItem), cloneId);
            }

            return null;
        }
    }
}
