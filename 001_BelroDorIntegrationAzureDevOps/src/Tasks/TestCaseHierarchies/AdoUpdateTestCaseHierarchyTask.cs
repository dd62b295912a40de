/*
 * Synchronizes one configured test case hierarchy into Azure DevOps test plans. It makes sure a
 * static root suite exists, asks a subclass which suites should hold which local test cases, then
 * adds and removes test case links suite by suite. Perform first loads every configured suite and
 * its existing ancestors in parallel sub-tasks. It widens the list with those ancestors, and
 * optionally with every other suite under the root, then runs one processing sub-task per suite,
 * one at a time whenever something must be created. Shared concurrent collections and interlocked
 * counters gather per-suite outcomes for the summary, the up-to-date check and the handling of
 * extra suites, which are warned about or deleted deepest first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.PublishTestResults;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.TestCaseHierarchies
{
    [BelroDorTask(TaskResolutionOrder.OnDemand, OnDemandResolved = true)]
    public abstract partial class AdoUpdateTestCaseHierarchyTask : BelroDorTaskBase
    {
        /// <summary>
        /// More suites than this require at least an EnterpriseCommercial license; below that,
        /// Perform either trims the list to this many in evaluation mode or fails.
        /// </summary>
        private const int LicenseHierarchyNodeLimit = 20;

        /// <summary>
        /// Root, Condition, OnAdditionalNodes and OnAdditionalTestCases of this configuration steer
        /// the whole run.
        /// </summary>
        protected readonly HierarchyConfiguration _hierarchyConfiguration;
        /// <summary>
        /// Every suite lookup, creation, listing and deletion goes through this manager, including
        /// those from the nested DeleteAdditionalNodeSubTask.
        /// </summary>
        protected readonly AdoTestSuiteManager _testSuiteManager;
        /// <summary>
        /// Both fields are set together by EnsureRootSuite and must be set before
        /// GetNodeConfiguration, TestPlanId or any sub-task runs, because all of them read these
        /// fields.
        /// </summary>
        private TestSuiteConfiguration _rootSuiteConfig;
        private ITestSuiteReader _rootSuite;

        /// <summary>
        /// Suites handled by ProcessTestSuite, split by IsExternal; bags are used because
        /// processing sub-tasks may add from several threads. Only _processedSuites is subtracted
        /// in GetAdditionalNodes, so external suites still count as additional nodes.
        /// </summary>
        private readonly ConcurrentBag<StaticTestSuiteSynchronizer> _processedSuites = new ConcurrentBag<StaticTestSuiteSynchronizer>();
        private readonly ConcurrentBag<StaticTestSuiteSynchronizer> _processedExternalSuites = new ConcurrentBag<StaticTestSuiteSynchronizer>();
        /// <summary>
        /// Suites where ProcessTestSuite found nothing to add or remove; their count is compared
        /// with the processed count to pick the final highlight.
        /// </summary>
        private readonly ConcurrentBag<StaticTestSuiteSynchronizer> _upToDateSuites = new ConcurrentBag<StaticTestSuiteSynchronizer>();
        /// <summary>
        /// Suites already resolved, keyed by configuration, so GetOrCreateTestSuite reuses them
        /// instead of loading them again; filled by the loading sub-tasks and by
        /// AddSuitesToProcess.
        /// </summary>
        private readonly ConcurrentDictionary<TestSuiteConfiguration, StaticTestSuiteSynchronizer> _loadedTestSuiteSynchronizerByConfig = new ConcurrentDictionary<TestSuiteConfiguration, StaticTestSuiteSynchronizer>();
        /// <summary>
        /// Existing ancestors found while loading, keyed by suite ID. TryAdd doubles as a visited
        /// mark, so concurrent sub-tasks that walk shared ancestors handle each one once.
        /// </summary>
        private readonly ConcurrentDictionary<TestSuiteIdentifier, StaticTestSuiteSynchronizer> _existingParentSuitesToBeProcessed = new ConcurrentDictionary<TestSuiteIdentifier, StaticTestSuiteSynchronizer>();

        /// <summary>
        /// Parsed from the hierarchy's Condition; both Perform and LoadProcessedTestSuites set it
        /// before filtering.
        /// </summary>
        private ILocalTestCaseExpression _condition;
        /// <summary>
        /// Totals summed across parallel processing sub-tasks: all test cases found in processed
        /// suites versus those the hierarchy assigned. For example, 12 and 9 give 3 reported as not
        /// synchronized.
        /// </summary>
        private int _testCaseCountInHierarchy;
        private int _synchronizedTestCaseCountInHierarchy;

        /// <summary>
        /// Reads the root suite, so EnsureRootSuite must have run first.
        /// </summary>
        public TestPlanIdentifier TestPlanId => _rootSuite.TestPlanId;

        /// <summary>
        /// Subclass hook that maps the filtered local test cases to the suites they belong in;
        /// Perform takes its result as the base node list and checks it against the license limit.
        /// </summary>
        protected abstract IEnumerable<TestSuiteProcessingDetails> LoadTestSuitesToBeProcessed(
            CommandContext context, ProcessedLocalTestCase[] allTestCases);

        /// <summary>
        /// Runs the whole synchronization. A BelroDorException thrown outside the sub-tasks ends it
        /// as Failed with the error registered for the summary, while sub-task failures surface
        /// through CheckIfAnySubTaskFailed.
        /// </summary>
        public override TaskResult Perform(CommandContext context)
        {
            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Synchronizing hierarchy '{_hierarchyConfiguration.Name}'...");

                // Ensure hierarchy structure
                var rootSuite = EnsureRootSuite(context, true);
                context.Tracer.LogVerbose($"Hierarchy Root Suite: '{rootSuite.Title}' (#{rootSuite.Id}, parent: {rootSuite.ParentSuiteId?.ToString() ?? "n/a"}, plan: #{rootSuite.TestPlanId})");

                // Must be parsed before GetFilteredTestCases, which passes this result, possibly
                // null, to every case.
                _condition = LocalTestCaseExpressionParser.ParseExpressionOrNull(_hierarchyConfiguration.Condition, context);

                // Resolved once so that loading, processing and the final warning or deletion all
                // use the same handling.
                var additionalNodesHandling = GetOnAdditionalNodes();

                // The unfiltered scope is kept for ProcessTestSuite, which removes in-scope cases
                // that are not assigned to a node; only the filtered list decides node membership.
                var testCasesInScope = context.RemoteScopeManager.GetTestCasesInScopeBasedOnRemoteScope();
                var removedTestCases = context.RemoteScopeManager.GetRemovedTestCases();

                var filteredTestCases = GetFilteredTestCases(testCasesInScope);

                // Materialized once because the array is counted, possibly trimmed, and later
                // replaced by reference with a longer one.
                var testSuites = LoadTestSuitesToBeProcessed(context, filteredTestCases).ToArray();
                // Example: 25 suites under a lower license type either keep the first 20 in
                // evaluation mode or fail the task before anything is loaded or changed.
                if (testSuites.Length > LicenseHierarchyNodeLimit && context.License.LicenseType < LicenseType.EnterpriseCommercial)
                {
                    // track telemetry event that the license limits are hit
                    TelemetryServiceEvents.TrackHierarchyNodeLimitHit(TelemetryService.Instance, testSuites.Length, _hierarchyConfiguration.Type);

                    if (context.Settings.Configuration.ToolSettings.EvaluationMode)
                    {
                        // Trace warning, but proceed in evaluation mode
                        context.Tracer.TraceWarning(WarningCode.HierarchyNodeLimitReached,
                            $"You have reached the hierarchy node (Test Suite) limit {LicenseHierarchyNodeLimit} of your license, but 'evaluation mode' is enabled, so only the first {LicenseHierarchyNodeLimit} of {testSuites.Length} hierarchy nodes will be synchronized but the synchronization process will complete. " +
                            "Please check plans at https://licensing.example/plans or contact sales@licensing.example to obtain a time-limited fully functional evaluation license.");

                        // Keeps the first entries in the order LoadTestSuitesToBeProcessed
                        // returned them.
                        testSuites = testSuites.Take(LicenseHierarchyNodeLimit).ToArray();
                    }
                    else
                    {
                        // Report an error instead
                        var error = new BelroDorException(ErrorCode.LicenseHierarchyNodeLimitReached,
                            $"Your license type does not allow synchronizing more than {LicenseHierarchyNodeLimit} hierarchy nodes (Test Suites), but this hierarchy contains {testSuites.Length}. To complete the synchronization with the first {LicenseHierarchyNodeLimit} hierarchy nodes, set 'toolSettings/evaluationMode' to 'true' in the configuration file. " +
                            "Please check plans at https://licensing.example/plans or contact sales@licensing.example to obtain a time-limited fully functional evaluation license.");

                        // Returns before anything is created or saved; a root suite created by
                        // EnsureRootSuite is still unsaved here, since only a later sub-task saves
                        // it.
                        context.Tracer.TraceTaskDoneWithError(this, $"Failed.", error);
                        context.SummaryAggregator.RegisterAuxiliaryAssetError(new TraceErrorItem($"Error during synchronization of hierarchy '{_hierarchyConfiguration.Name}': {error.Message}", error, exception: error));
                        return TaskResult.Failed;
                    }
                }

                context.Tracer.LogDiag("Hierarchy", $"Loading Test Suites...");

                // Phase one looks up each configured suite without creating it, and records
                // existing ones and the existing ancestors of every suite in the shared
                // dictionaries that later steps read.
                var subTasksResult =
                    context.ParallelTaskManager.RunTasks(context,
                        testSuites.Select(
                            ts => CreateGetTestSuiteSubTask(ts.TestSuiteConfiguration)));

                // Stops before any change is written if a lookup failed.
                if (CheckIfAnySubTaskFailed(subTasksResult, out TaskResult taskResult))
                {
                    return taskResult;
                }

                context.Tracer.LogDiag("Hierarchy", $"Including additional Test Suites to be processed...");
                // Passed by reference because the array is replaced with a longer one when extra
                // suites are appended.
                IncludeAdditionalSuitesToBeProcessed(context, additionalNodesHandling, ref testSuites);

                context.Tracer.LogDiag("Hierarchy", $"Processing Test Suites...");

                // A suite counts as new when the loading phase did not register it, meaning
                // GetOrCreateTestSuite will create it.
                var rootSuiteNew = rootSuite is StaticTestSuiteSynchronizer s && s.IsNew;
                var isAnyNew = rootSuiteNew || testSuites.Any(ts => !_loadedTestSuiteSynchronizerByConfig.ContainsKey(ts.TestSuiteConfiguration));

                if (isAnyNew)
                {
                    context.Tracer.LogVerbose($"At least one new Test Suite is going to be created => scenarios will be processed sequentially.");
                }

                // Built after the list is final, so appended suites get their own processing
                // sub-tasks with empty test case lists.
                var processSubTasks = testSuites.Select(testSuite =>
                        CreateProcessTestSuiteSubTask(testSuite, removedTestCases, testCasesInScope))
                    .ToArray();

                if (rootSuiteNew)
                {
                    // The unsaved root goes first, and the sequential branch below keeps that
                    // order, so it is saved before any other suite is processed.
                    processSubTasks = new[] { CreateSaveRootSuiteSubTask() }.Concat(processSubTasks).ToArray();
                }

                // Any creation forces one-by-one execution in list order; when only existing
                // suites are involved they run in parallel.
                subTasksResult = isAnyNew ? 
                    context.ParallelTaskManager.RunTasksSequentially(context, processSubTasks) :
                    context.ParallelTaskManager.RunTasks(context, processSubTasks);

                // Counted before deletion; external suites count as processed, and deleted ones
                // are added next. Example: 4 processed, 1 external and 2 deleted give 7.
                var processedSuiteCount = _processedSuites.Count + _processedExternalSuites.Count;
                var upToDateCount = _upToDateSuites.Count;

                // Only Remove mode deletes; DeleteAdditionalNodes raises subTasksResult, so a
                // failed deletion fails the task at the check below.
                if (additionalNodesHandling == HierarchyOnAdditionalNodesHandling.Remove)
                {
                    processedSuiteCount +=
                        DeleteAdditionalNodes(context, ref subTasksResult);
                }

                // One check covers both the processing and the deletion results.
                if (CheckIfAnySubTaskFailed(subTasksResult, out taskResult))
                {
                    return taskResult;
                }
                
                context.Tracer.LogVerbose($"The {processedSuiteCount} processed Test Suites of this hierarchy contains {_testCaseCountInHierarchy} Test Cases, {_testCaseCountInHierarchy - _synchronizedTestCaseCountInHierarchy} of them are not synchronized by BelroDor.");

                // Plain success is highlighted only when every processed suite was up to date,
                // e.g. 5 processed with 5 up to date.
                context.Tracer.TraceTaskDoneMessage(this,
                    $"{processedSuiteCount} suites processed, {upToDateCount} suite was up-to-date.",
                    upToDateCount == processedSuiteCount ? TraceHighlight.Succeeded : TraceHighlight.SucceededWithChanges
                );

                // The warning lists suites left under the root; it runs after the summary message
                // and does not change the result.
                if (additionalNodesHandling == HierarchyOnAdditionalNodesHandling.TraceWarning)
                {
                    WarnForAdditionalNodes(context);
                }

                // track telemetry event: hierarchy was successfully synchronized
                TelemetryServiceEvents.TrackSyncHierarchy(TelemetryService.Instance, processedSuiteCount, _hierarchyConfiguration.Type);

                return TaskResult.Succeeded;
            }
            catch (BelroDorException error)
            {
                // Reached for errors outside the sub-tasks, such as the root suite failing to
                // load; the sub-tasks catch their own errors.
                context.Tracer.TraceTaskDoneWithError(this, $"Failed.", error);
                context.SummaryAggregator.RegisterAuxiliaryAssetError(new TraceErrorItem($"Error during synchronization of hierarchy '{_hierarchyConfiguration.Name}': {error.Message}", error, exception: error));

                return TaskResult.Failed;
            }

            // Treats a combined result of Incomplete or worse as failure, relying on TaskResult
            // values ordered by severity. The error is only traced here, because failing sub-tasks
            // have already registered their own.
            bool CheckIfAnySubTaskFailed(TaskResult subTasksResult, out TaskResult result)
            {
                result = TaskResult.Succeeded;
                if (subTasksResult >= TaskResult.Incomplete)
                {
                    var error = new BelroDorException(ErrorCode.HierarchyNodeSynchronizationFailed, "One of the hierarchy nodes failed to synchronize.");
                    context.Tracer.TraceTaskDoneWithError(this, $"Synchronizing hierarchy '{_hierarchyConfiguration.Name}' failed.", error);
                    result = TaskResult.Failed;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Appends suites from sourceSuites whose IDs no loaded synchronizer has yet, each with an
        /// empty test case list, so processing still reaches them; OfType drops non-static readers.
        /// Each entry gets a configuration built from its numeric ID and plan and is registered in
        /// _loadedTestSuiteSynchronizerByConfig, so GetOrCreateTestSuite returns this instance and
        /// a later call skips the same ID.
        /// </summary>
        private void AddSuitesToProcess<TSuite>(CommandContext context, IDictionary<TestSuiteIdentifier, TSuite> sourceSuites, ref TestSuiteProcessingDetails[] testSuites, bool isExternal) where TSuite : ITestSuiteReader
        {
            // Example: source IDs 3, 7 and 9 with 7 already loaded leave 3 and 9.
            var missingSuiteIds = sourceSuites.Keys.Except(_loadedTestSuiteSynchronizerByConfig.Values.Select(s => s.Id)).ToArray();
            var missingSuiteSynchronizers = missingSuiteIds.Select(id => sourceSuites[id]).OfType<StaticTestSuiteSynchronizer>().ToArray();

            if (missingSuiteSynchronizers.Any())
            {
                context.Tracer.LogDiag("Hierarchy", $"The following {missingSuiteIds.Length} Test Suite(s) have no Test Cases registered, but included in processing (external={isExternal}): { string.Join(", ", missingSuiteSynchronizers.Select(s => $"#{s.Id}:{s.Title}"))}");

                var missingSuiteConfigs = new List<TestSuiteProcessingDetails>();
                foreach (var testSuiteSynchronizer in missingSuiteSynchronizers)
                {
                    // The configuration instance is new, so it can only be found again through the
                    // dictionary entry added below.
                    var testSuiteConfiguration = new TestSuiteConfiguration {Id = testSuiteSynchronizer.Id.GetExistingNumericId(), TestPlan = $"#{testSuiteSynchronizer.TestPlanId}"};
                    missingSuiteConfigs.Add(new TestSuiteProcessingDetails(testSuiteConfiguration, Array.Empty<ProcessedLocalTestCase>(), isExternal));
                    _loadedTestSuiteSynchronizerByConfig.TryAdd(testSuiteConfiguration, testSuiteSynchronizer);
                }

                testSuites = testSuites.Concat(missingSuiteConfigs).ToArray();
            }
        }

        /// <summary>
        /// Order matters: existing ancestors are added first as non-external, so the wider scan
        /// below skips them and marks only the remaining suites under the root as external.
        /// </summary>
        private void IncludeAdditionalSuitesToBeProcessed(CommandContext context, HierarchyOnAdditionalNodesHandling additionalNodesHandling, ref TestSuiteProcessingDetails[] testSuites)
        {
            AddSuitesToProcess<StaticTestSuiteSynchronizer>(context, _existingParentSuitesToBeProcessed, ref testSuites, false);

            // In Remove mode the other suites are not processed here; DeleteAdditionalNodes
            // deletes them later.
            if (additionalNodesHandling is HierarchyOnAdditionalNodesHandling.Keep
                or HierarchyOnAdditionalNodesHandling.TraceWarning)
            {
                var existingSuites = GetAllExistingSuitesWithinRoot(_rootSuite);
                AddSuitesToProcess(context, existingSuites, ref testSuites, true);
            }
        }

        /// <summary>
        /// Keeps only the cases that satisfy _condition, which must already be parsed.
        /// </summary>
        private ProcessedLocalTestCase[] GetFilteredTestCases(ProcessedLocalTestCase[] testCasesInScope)
        {
            return testCasesInScope.Where(tc => tc.DoesSatisfyCondition(_condition)).ToArray();
        }

        /// <summary>
        /// Gets the hierarchy root configuration. When 'root' is not specified in 'hierarchies' section, then a default root configuration is used.
        /// </summary>
        /// <returns>Hierarchy root configuration.</returns>
        protected virtual HierarchyRootConfiguration GetHierarchyRootConfiguration()
        {
            // Without a configured root a fresh object is used on each call; otherwise the
            // configured object itself is modified by the defaults below.
            var root = _hierarchyConfiguration.Root ?? new HierarchyRootConfiguration();

            // defaults
            if (root.TitleSearch == null)
            {
                // Example: with no TitleSearch, Id or Path, Path becomes "/"; a TitleSearch or an
                // Id leaves Path unset.
                if (!root.Id.HasValue && root.Path == null)
                {
                    root.Path = "/";
                }
            }

            return root;
        }

        private HierarchyOnAdditionalNodesHandling GetOnAdditionalNodes()
        {
            // Unspecified falls back to the overridable default, which is TraceWarning unless a
            // subclass changes it.
            return _hierarchyConfiguration.OnAdditionalNodes == HierarchyOnAdditionalNodesHandling.Unspecified ?
                GetOnAdditionalNodesDefault() :
                _hierarchyConfiguration.OnAdditionalNodes;
        }

        protected virtual HierarchyOnAdditionalNodesHandling GetOnAdditionalNodesDefault()
        {
            return HierarchyOnAdditionalNodesHandling.TraceWarning;
        }

        /// <summary>
        /// Resolves a path relative to the hierarchy root into a suite configuration, so it needs
        /// EnsureRootSuite to have run.
        /// </summary>
        protected TestSuiteConfiguration GetNodeConfiguration(string relativePath)
        {
            return _testSuiteManager.GetSuiteConfigurationFromRelativePath(_rootSuiteConfig, relativePath);
        }

        /// <summary>
        /// Sets _rootSuiteConfig and _rootSuite together from one load so they always describe the
        /// same suite.
        /// </summary>
        private ITestSuiteReader EnsureRootSuite(CommandContext context, bool allowCreateRootSuite)
        {
            (_rootSuiteConfig, _rootSuite) = LoadRootSuite(context, allowCreateRootSuite);
            return _rootSuite;
        }

        private (TestSuiteConfiguration, ITestSuiteReader) LoadRootSuite(CommandContext context, bool allowCreateRootSuite)
        {
            var root = GetHierarchyRootConfiguration();

            // Only a hint; without a plan the manager is left to find one, and that can fail
            // below.
            if (root.TestPlan == null)
            {
                context.Tracer.TraceHint("The hierarchy does not have Test Plan specified, so it attempts to find the single Test Plan in the project. This works only as long as you have a single Test Plan. It is recommended to specify the root Test Plan for the hierarchy using the 'hierarchies[]/root/testPlan' setting.");
            }

            try
            {
                // The root itself is the path "/" relative to the root configuration.
                var rootSuiteConfig = _testSuiteManager.GetSuiteConfigurationFromRelativePath(root, "/");
                // With creation allowed, the returned synchronizer may be new and unsaved; Perform
                // saves it in a sub-task.
                if (allowCreateRootSuite)
                {
                    return (rootSuiteConfig, _testSuiteManager.GetOrCreateStaticTestSuite(rootSuiteConfig));
                }
                return (rootSuiteConfig, _testSuiteManager.GetTestSuiteReader(rootSuiteConfig));
            }
            catch (BelroDorException error)
            {
                // Any load error is rethrown with a hierarchy-specific error code, keeping the
                // original as the inner exception.
                if (root == null)
                {
                    throw new BelroDorException(ErrorCode.RootHierarchySuiteUnknown, $"A default hierarchy root suite could not be selected. Please specify the hierarchy root by specifying at least the Test Plan using the '/hierarchies[]/root/testPlan' setting.", error);
                }
                throw new BelroDorException(ErrorCode.RootHierarchySuiteLoadFailed, $"The root suite of the hierarchy cannot be loaded.", error);
            }
        }

        /// <summary>
        /// Used when publishing test results: finds the suites the hierarchy would place the
        /// considered test cases in. It only reads the root and the suites and never creates or
        /// saves one.
        /// </summary>
        public ITestSuiteReader[] LoadProcessedTestSuites(CommandContext context, PublishTestResultContext publishTestResultContext)
        {
            // load Test Suites that will be affected (have Test Cases within them that
            // have Test Result published in the Publish Test Results request)

            EnsureRootSuite(context, false);

            _condition = LocalTestCaseExpressionParser.ParseExpressionOrNull(_hierarchyConfiguration.Condition, context);
            // Wraps each considered local test case with its ID so the subclass gets the same
            // input shape as in Perform.
            var allTestCases = publishTestResultContext.ConsideredLocalTestCases.Select(tc => new ProcessedLocalTestCase(tc.LocalTestCase.IdLink.Id.AsTestCaseIdentifier(), tc.LocalTestCase, tc.SourceDocument)).ToArray();
            var filteredTestCases = GetFilteredTestCases(allTestCases);

            return LoadTestSuitesToBeProcessed(context, filteredTestCases).Select(ts => _testSuiteManager.GetTestSuiteReader(ts.TestSuiteConfiguration)).ToArray();
        }

        /// <summary>
        /// Creates the loading sub-task for one configured suite; failures are traced and
        /// registered and return Error, which Perform treats as failure.
        /// </summary>
        private IBelroDorTask CreateGetTestSuiteSubTask(TestSuiteConfiguration testSuiteConfiguration)
        {
            return new ActionSubTask(context =>
            {
                try
                {
                    // Only a static suite is recorded; otherwise the suite is treated as not yet
                    // existing and its configuration path is walked instead.
                    if (_testSuiteManager.TryGetTestSuiteReader(testSuiteConfiguration, false, out var ts) &&
                        ts is StaticTestSuiteSynchronizer s)
                    {
                        // TryAdd keeps the first synchronizer when the same configuration is
                        // loaded twice.
                        _loadedTestSuiteSynchronizerByConfig.TryAdd(testSuiteConfiguration, s);
                        LoadParentSuite(s);
                    }
                    else
                    {
                        LoadParentSuiteOfConfiguration(testSuiteConfiguration);
                    }

                    return TaskResult.Succeeded;
                }
                catch (BelroDorException error)
                {
                    context.Tracer.TraceTaskStartMessage(this, $"Loading Test Suite '{testSuiteConfiguration}'...");
                    context.Tracer.TraceTaskDoneWithError(this, $"Failed.", error);
                    context.SummaryAggregator.RegisterAuxiliaryAssetError(new TraceErrorItem($"Error during synchronization of hierarchy '{_hierarchyConfiguration.Name}', Test Suite '{testSuiteConfiguration}': {error.Message}", error, exception: error));

                    return TaskResult.Error;
                }
            });

            // Walks up the configuration parents of a suite that does not exist yet until it meets
            // an existing static suite, then continues from that suite by ID. It stops at the root
            // configuration, compared by reference or by string form.
            void LoadParentSuiteOfConfiguration(TestSuiteConfiguration suiteConfiguration)
            {
                if (suiteConfiguration == _rootSuiteConfig || suiteConfiguration.ToString() == _rootSuiteConfig.ToString()) return;

                var parentConfiguration = _testSuiteManager.GetParentSuiteConfiguration(suiteConfiguration);
                if (parentConfiguration != null)
                {
                    if (_testSuiteManager.TryGetTestSuiteReader(parentConfiguration, false, out var parent) &&
                        parent is StaticTestSuiteSynchronizer s)
                    {
                        // existing Test Suite
                        if (_existingParentSuitesToBeProcessed.TryAdd(s.Id, s))
                        {
                            LoadParentSuite(s);
                        }
                    }
                    else
                    {
                        LoadParentSuiteOfConfiguration(parentConfiguration);
                    }
                }
            }

            // Walks existing ancestors by ParentSuiteId up to the root suite, which is excluded,
            // recording each in _existingParentSuitesToBeProcessed. Example: suite 12 under 8
            // under root 3 records 8, then stops at 3.
            void LoadParentSuite(StaticTestSuiteSynchronizer testSuiteSynchronizer)
            {
                var rootSuiteId = _rootSuite.Id;
                if (testSuiteSynchronizer.Id == rootSuiteId) return;

                var parentId = testSuiteSynchronizer.TestSuite.ParentSuiteId;
                if (parentId != null )
                {
                    // Parent configurations use the plan of the suite that started this sub-task.
                    var testSuiteConfig = new TestSuiteConfiguration {Id = parentId, TestPlan = testSuiteConfiguration.TestPlan};
                    if (_testSuiteManager.TryGetTestSuiteReader(testSuiteConfig, false, out var parent) &&
                        parent is StaticTestSuiteSynchronizer s && _existingParentSuitesToBeProcessed.TryAdd(s.Id, s))
                    {
                        LoadParentSuite(s);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the root only when EnsureRootSuite created it unsaved; otherwise it reports
        /// NotApplicable.
        /// </summary>
        private IBelroDorTask CreateSaveRootSuiteSubTask()
        {
            return new ActionSubTask(context =>
            {
                try
                {
                    var rootSuite = _rootSuite is StaticTestSuiteSynchronizer s && s.IsNew ? s : null;
                    if (rootSuite == null) return TaskResult.NotApplicable;

                    rootSuite.Save();
                    return TaskResult.Succeeded;
                }
                catch (BelroDorException error)
                {
                    context.Tracer.TraceTaskStartMessage(this, $"Creating root Test Suite '{_rootSuiteConfig}'...");
                    context.Tracer.TraceTaskDoneWithError(this, $"Failed.", error);
                    context.SummaryAggregator.RegisterAuxiliaryAssetError(new TraceErrorItem($"Error creating root node '{_rootSuiteConfig}': {error.Message}", error, exception: error));

                    return TaskResult.Failed;
                }
            });
        }

        /// <summary>
        /// Wraps ProcessTestSuite so an error in one suite is traced, registered and returned as
        /// Failed while the other sub-tasks still run.
        /// </summary>
        private IBelroDorTask CreateProcessTestSuiteSubTask(TestSuiteProcessingDetails testSuiteProcessingDetails, ManagedWorkItemSynchronizer[] removedTestCases, ProcessedLocalTestCase[] testCasesInScope)
        {
            return new ActionSubTask(context =>
            {
                try
                {
                    return ProcessTestSuite(context, testSuiteProcessingDetails, removedTestCases, testCasesInScope);
                }
                catch (BelroDorException error)
                {
                    context.Tracer.TraceTaskStartMessage(this, $"Processing Test Suite '{testSuiteProcessingDetails.TestSuiteConfiguration}'...");
                    context.Tracer.TraceTaskDoneWithError(this, $"Failed.", error);
                    context.SummaryAggregator.RegisterAuxiliaryAssetError(new TraceErrorItem($"Error during synchronization of hierarchy '{_hierarchyConfiguration.Name}', Test Suite '{testSuiteProcessingDetails.TestSuiteConfiguration}': {error.Message}", error, exception: error));

                    return TaskResult.Failed;
                }
            });
        }

        /// <summary>
        /// Brings one suite in line with its node. It adds the assigned cases, removes cases
        /// dropped from scope or moved to other nodes, handles extra cases per
        /// OnAdditionalTestCases, and saves only when something changed or the suite is new.
        /// </summary>
        protected TaskResult ProcessTestSuite(
            CommandContext context, TestSuiteProcessingDetails testSuiteProcessingDetails,
            ManagedWorkItemSynchronizer[] removedTestCases, ProcessedLocalTestCase[] testCasesInScope)
        {
            // resolve Test Suite details
            var testSuiteSynchronizer = GetOrCreateTestSuite(testSuiteProcessingDetails.TestSuiteConfiguration);
            // Registered before any check, so the suite counts as processed even if the collision
            // check below throws.
            if (testSuiteProcessingDetails.IsExternal)
            {
                _processedExternalSuites.Add(testSuiteSynchronizer);
            }
            else
            {
                _processedSuites.Add(testSuiteSynchronizer);
            }

            // A local function because a new suite has no ID until it is saved; it is called again
            // after Save for the final message.
            string description()
            {
                if (!testSuiteSynchronizer.IsNew)
                {
                    return $"Test Suite '{testSuiteSynchronizer.Title}' (#{testSuiteSynchronizer.Id}, Test Plan #{testSuiteSynchronizer.TestPlanId})";
                }
                return $"Test Suite '{testSuiteSynchronizer.Title}' (Test Plan #{testSuiteSynchronizer.TestPlanId})";
            }

            var suiteDescription = description();
            // Throws before any change if this suite is the remote scope suite.
            CheckIfNotTheSameAsSuiteScope(testSuiteSynchronizer, context, suiteDescription);

            context.Tracer.LogVerbose($"{(testSuiteSynchronizer.IsNew ? suiteDescription + " is going to be created." : $"{suiteDescription} loaded with {testSuiteSynchronizer.GetTestCaseCount()} Test Cases.")}");

            // add Test Cases registered in the hierarchy
            var existingTestCaseCount = testSuiteSynchronizer.AddTestCaseIds(testSuiteProcessingDetails.TestCases.Select(e => e.Id.AsTestCaseIdentifier()));

            // RemoveTestCase serves as the filter, so it removes while filtering. ToArray runs it
            // once per case, and the array holds only cases that were actually removed.
            var removedTestCasesFromSuite = removedTestCases.Where(testSuiteSynchronizer.RemoveTestCase).ToArray();
            var removedTestCaseCount = removedTestCasesFromSuite.Length;

            if (removedTestCasesFromSuite.Any())
            {
                context.Tracer.LogVerbose($"Removed Test Case(s) " + string.Join(", ", removedTestCasesFromSuite.Select(tc=>$"#{tc.Id}")) + " from " + suiteDescription + ", because removed from scope.");
            }

            // remove Test Cases that shouldn't be synchronized currently
            // AND are not synchronized by BelroDor currently AND are within the hierarchy
            var removedTestCasesFromHierarchy = testCasesInScope
                .Except(testSuiteProcessingDetails.TestCases)
                .Where(tc => testSuiteSynchronizer.RemoveTestCase(tc.Id.AsTestCaseIdentifier())).ToArray();

            // Example: the scope holds cases 1 to 5 and this node lists 1 and 2, so cases 3 to 5
            // are removed if the suite holds them; if it held two of them, 2 is added here.
            removedTestCaseCount += removedTestCasesFromHierarchy.Length;

            if (removedTestCasesFromHierarchy.Any())
            {
                context.Tracer.LogVerbose($"Removed Test Case(s) " + string.Join(", ", removedTestCasesFromHierarchy.Select(tc => $"#{tc.Id}")) + " from " + suiteDescription + ", because moved out of the hierarchy node.");
            }

            // check for additional Test Cases and decide action based on the '/onAdditionalTestCases' configuration
            var onAdditionalTestCases = _hierarchyConfiguration.OnAdditionalTestCases;
            // New suites are skipped because they hold only what was just added; Keep skips the
            // check entirely.
            if (!testSuiteSynchronizer.IsNew && onAdditionalTestCases != HierarchyOnAdditionalTestCasesHandling.Keep)
            {
                var synchronizedTestCaseIds = testSuiteProcessingDetails.TestCases.Select(tc => tc.Id.AsTestCaseIdentifier()).ToArray();
                // After the removals above, extra IDs are those in the suite but not in this
                // node's list. Example: the suite holds 1, 2 and 9 and the node lists 1 and 2, so
                // 9 is extra.
                var additionalTestCaseIds = testSuiteSynchronizer.GetTestCaseIds().Where(id => !synchronizedTestCaseIds.Contains(id)).ToArray();
                if (additionalTestCaseIds.Any())
                {
                    if (onAdditionalTestCases == HierarchyOnAdditionalTestCasesHandling.TraceWarning)
                    {
                        context.Tracer.TraceWarning(WarningCode.HierarchyAdditionalTestCases,
                            $"{suiteDescription} contains additional Test Case(s) that were not synchronized by BelroDor: " + string.Join(", ", additionalTestCaseIds.Select(id => $"#{id}")) +
                            ". Consider removing these Test Cases manually or setting the '/hierarchies[]/onAdditionalTestCases' to 'remove' for automatically removing such Test Cases or 'keep' for ignoring this warning.");
                    }
                    else if (onAdditionalTestCases == HierarchyOnAdditionalTestCasesHandling.Remove)
                    {
                        // Each removal raises removedTestCaseCount, so the suite is saved below.
                        foreach (var testCaseId in additionalTestCaseIds)
                        {
                            testSuiteSynchronizer.RemoveTestCase(testCaseId);
                            removedTestCaseCount++;
                        }

                        context.Tracer.LogVerbose($"Removed {additionalTestCaseIds.Length} additional Test Case(s) from {suiteDescription} because '/hierarchies[]/onAdditionalTestCases' is set to 'remove'.");
                    }
                }
            }

            // Interlocked is needed because processing may run in parallel. The difference between
            // the two totals is reported as "not synchronized by BelroDor".
            Interlocked.Add(ref _testCaseCountInHierarchy, testSuiteSynchronizer.GetTestCaseCount());
            Interlocked.Add(ref _synchronizedTestCaseCountInHierarchy, testSuiteProcessingDetails.TestCases.Length);

            // nothing to save
            if (existingTestCaseCount == 0 && removedTestCaseCount == 0 && !testSuiteSynchronizer.IsNew)
            {
                // An existing suite with nothing added (AddTestCaseIds returned 0) and nothing
                // removed is not saved and counts as up to date.
                _upToDateSuites.Add(testSuiteSynchronizer);
                context.Tracer.LogVerbose($"The {suiteDescription} contains the synchronized scenarios already.");
                return TaskResult.Succeeded;
            }

            // Creates a new suite or writes the collected link changes.
            testSuiteSynchronizer.Save();

            // trace and return result
            var removedInfo = removedTestCaseCount == 0 ? "": $", {removedTestCaseCount} Test Case(s) removed";
            // description() is called again so that a newly created suite's ID appears in the
            // message.
            context.Tracer.TraceTaskDoneMessage(this, $"{description()}: {existingTestCaseCount} Test Case(s) added{removedInfo}.", TraceHighlight.SucceededWithChanges);
            return TaskResult.Succeeded;
        }

        private StaticTestSuiteSynchronizer GetOrCreateTestSuite(
            TestSuiteConfiguration testSuiteConfiguration)
        {
            // Reuses a synchronizer registered during loading, making sure its test case IDs are
            // loaded before they are compared; otherwise the suite is loaded or created from its
            // configuration.
            if (_loadedTestSuiteSynchronizerByConfig.TryGetValue(testSuiteConfiguration, out var s))
            {
                // has been loaded as a parent or child of processed suite before
                // make sure its Test Case IDs are loaded as well
                s.TestSuite.EnsureTestCaseIdsLoaded();
                return s;
            }

            // load or create the Test Suite defined in Configuration
            return _testSuiteManager.GetOrCreateStaticTestSuite(testSuiteConfiguration, true);
        }

        /// <summary>
        /// Throws exceptions if the Test Suites is the same as the Test Suite that is used as "remote" hierarchy.
        /// </summary>
        /// <param name="testSuiteSynchronizer">Test Suite to check that it is not the HierarchyScope remote test suite</param>
        /// <param name="context">Context</param>
        /// <param name="suiteDescription">Description of the test suite that is trace in exception message.</param>
        /// <exception cref="BelroDorException">Throws a BelroDorException if suite in question is the AdoTestSuiteHierarchyScope test suite</exception>
        protected void CheckIfNotTheSameAsSuiteScope(StaticTestSuiteSynchronizer testSuiteSynchronizer, CommandContext context, string suiteDescription)
        {
            // check whether Test Suite is not the same as the HierarchyScopeSuite
            if (context.RemoteScopeManager.RemoteScope is AdoStaticTestSuiteRemoteScope staticTestSuiteRemoteScope 
                && staticTestSuiteRemoteScope.TestSuiteId.Equals(testSuiteSynchronizer.Id))
            {
                // Thrown from ProcessTestSuite before any change, so the wrapping sub-task reports
                // Failed for this suite only.
                throw new BelroDorException(ErrorCode.SuiteScopeAdditionalSuiteCollision,
                    $"Unable to process {suiteDescription}. The Test Suite that has been configured as remote scope suite (remote/remote/testSuite configuration setting) cannot be used in the 'Add Test Cases to Suites' customization.");
            }
        }

        /// <summary>
        /// Gets list of Test Suites that are within the root suite of the hierarchy that are not yet processed.
        /// </summary>
        /// <returns>List of additional Test Suites within the hierarchy.</returns>
        private IReadOnlyCollection<ITestSuiteReader> GetAdditionalNodes()
        {
            // Starts from every existing suite under the root, read after processing, and removes
            // each non-external processed suite together with its ancestors; the suites that
            // remain are the additional nodes.
            var suites = GetAllExistingSuitesWithinRoot(_rootSuite);

            var additionalSuites = new HashSet<TestSuiteIdentifier>(suites.Keys);
            foreach (var suite in _processedSuites)
            {
                RemoveProcessedSuite(suite);
            }

            // Stops at the first ID already removed, since its ancestors went with it. Example:
            // processed 12 and 13 under 8 under root 3 remove 12, 8 and 3, then 13, which stops at
            // 8.
            void RemoveProcessedSuite(ITestSuiteReader suite)
            {
                if (!additionalSuites.Contains(suite.Id)) return;

                additionalSuites.Remove(suite.Id);
                if (suite.ParentSuiteId != null &&
                    suites.TryGetValue(suite.ParentSuiteId, out var parent))
                {
                    RemoveProcessedSuite(parent);
                }
            }

            if (!additionalSuites.Any()) return Array.Empty<ITestSuiteReader>();

            return additionalSuites.Select(id => suites[id]).ToArray();
        }

        /// <summary>
        /// Returns every existing suite of the root's plan inside the root's subtree, the root
        /// included, keyed by ID; a new unsaved root has none.
        /// </summary>
        private Dictionary<TestSuiteIdentifier, ITestSuiteReader> GetAllExistingSuitesWithinRoot(ITestSuiteReader rootSuite)
        {
            if (rootSuite is StaticTestSuiteSynchronizer s && s.IsNew) return new Dictionary<TestSuiteIdentifier, ITestSuiteReader>();

            // workaround, loading test suites within the root suite
            // uses list of all test suites the plan and filter ones
            // that have the root suite within them
            var suites = _testSuiteManager.GetTestSuites(rootSuite.TestPlanId).ToDictionary(s => s.Id, s => s);

            // remove those out of scope
            if (!rootSuite.IsRoot)
            {
                // Keys are copied with ToArray before removal because the dictionary cannot change
                // while it is enumerated; the filter is skipped for the plan root, which contains
                // every suite.
                foreach (var suiteId in suites.Where(s => !IsChildOf(s.Value, rootSuite, suites)).Select(s => s.Key).ToArray())
                {
                    suites.Remove(suiteId);
                }
            }

            return suites;
        }

        /// <summary>
        /// Follows ParentSuiteId links through the given dictionary. It is true when child is the
        /// parent itself or lies below it, and false when the chain ends or leaves the dictionary.
        /// Example: 12 under 8 under 3 is a child of 3 after two steps.
        /// </summary>
        internal static bool IsChildOf(ITestSuiteReader child, ITestSuiteReader parent, Dictionary<TestSuiteIdentifier, ITestSuiteReader> suites)
        {
            if (child.Id == parent.Id || child.ParentSuiteId == parent.Id) return true;
            if (child.ParentSuiteId == null) return false;
            if (!suites.TryGetValue(child.ParentSuiteId, out var childParent)) return false;
            return IsChildOf(childParent, parent, suites);
        }

        /// <summary>
        /// Warns with the titles of the additional nodes and changes nothing.
        /// </summary>
        public void WarnForAdditionalNodes(CommandContext context)
        {
            var additionalSuites = GetAdditionalNodes();

            if (!additionalSuites.Any()) return;

            context.Tracer.TraceWarning(WarningCode.HierarchyAdditionalNodes, $"The root contains additional Test Suite(s) that are not part of the hierarchy: " +
                string.Join(", ", additionalSuites.Select(s => s.Title)) +
                ". Consider deleting these Test Suites manually or setting the '/hierarchies[]/onAdditionalNodes' to 'delete' for automatically deleting such Test Suites or 'keep' for suppressing this warning.");
        }

        /// <summary>
        /// Deletes the additional nodes deepest first so children go before their parents. Each
        /// result is folded into subTasksResult by keeping the worst, and the return value counts
        /// every suite attempted, failures included.
        /// </summary>
        public int DeleteAdditionalNodes(CommandContext context, ref TaskResult subTasksResult)
        {
            var additionalSuites = GetAdditionalNodes();

            if (!additionalSuites.Any()) return 0;

            var suiteDepths = new Dictionary<ITestSuiteReader, int>();

            // Delete node by node, starting with deepest ones
            foreach (var suite in additionalSuites.OrderByDescending(GetSuiteDepth).ToArray())
            {
                var subTaskResult = new DeleteAdditionalNodeSubTask(this, suite).Perform(context);
                if (subTaskResult > subTasksResult)
                {
                    subTasksResult = subTaskResult;
                }
            }

            return additionalSuites.Count;

            // Depth counts only parents that are themselves additional, so a suite whose parent is
            // kept gets 0. Example: A under a kept suite is 0, B under A is 1 and C under B is 2,
            // so C, B and A are deleted in that order; results are memoized in suiteDepths.
            int GetSuiteDepth(ITestSuiteReader suite)
            {
                if (suiteDepths.TryGetValue(suite, out var d)) return d;

                if (suite.ParentSuiteId == null)
                {
                    suiteDepths[suite] = 0;
                    return 0;
                }

                var parent= additionalSuites.FirstOrDefault(s => s.Id == suite.ParentSuiteId);
                d = parent == null ? 0 : (1 + GetSuiteDepth(parent));
                suiteDepths[suite] = d;
                return d;
            }
        }

        public static bool ShouldUpdateTestCaseHierarchies(CommandContext context)
        {
            return context.Settings.Configuration.Hierarchies.Any();
        }

        /// <summary>
        /// An iterator: the telemetry call and task creation happen only while the result is
        /// enumerated, one task per configured hierarchy in order.
        /// </summary>
        public static IEnumerable<IBelroDorTask> CreateTestCaseHierarchyTasks(CommandContext context)
        {
            if (ShouldUpdateTestCaseHierarchies(context))
            {
                // track telemetry event when hierarchy is synchronized
                TelemetryServiceEvents.TrackSyncHierarchies(TelemetryService.Instance, context.Settings.Configuration.Hierarchies.Count);

                foreach (var hierarchyConfiguration in context.Settings.Configuration.Hierarchies)
                {
                    yield return CreateUpdateTestCaseHierarchyTask(context, hierarchyConfiguration);
                }
            }
        }

        /// <summary>
        /// Maps the configured type to its concrete task, resolved through the object container
        /// with the configuration as argument. The first matching IsType check wins, and an
        /// unsupported type throws.
        /// </summary>
        public static AdoUpdateTestCaseHierarchyTask CreateUpdateTestCaseHierarchyTask(CommandContext context, 
            HierarchyConfiguration hierarchyConfiguration)
        {
            var c = hierarchyConfiguration;

            if (c.IsType("Folders"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateFolderBasedHierarchyTask>(hierarchyConfiguration);
            }

            if (c.IsType("FoldersAndFiles"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateFolderAndFileBasedHierarchyTask>(hierarchyConfiguration);
            }

            if (c.IsType("FoldersAndDocumentNames"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateFolderAndDocumentNameBasedHierarchyTask>(hierarchyConfiguration);
            }

            if (c.IsType("Custom"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateCustomHierarchyTask>(hierarchyConfiguration);
            }

            if (c.IsType("Single"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateSingleHierarchyTask>(hierarchyConfiguration);
            }

            if (c.IsType("Levels"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateLevelsBasedHierarchyTask>(hierarchyConfiguration);
            }

            if (c.IsType("Tag"))
            {
                return context.ObjectContainer.CreateWithResolvedArgs<AdoUpdateTagBasedHierarchyTask>(hierarchyConfiguration);
            }

            throw new BelroDorException(ErrorCode.HierarchyTypeUnknown, 
                $"The specified hierarchy type '{hierarchyConfiguration.Type}' that is specified as 'hierarchies[]/type' is not supported by BelroDor for Azure DevOps. Supported types: {string.Join(", ", HierarchyConfigurationType.AdoSupported)}.");
        }

        public static AdoUpdateTestCaseHierarchyTask CreateUpdateTestCaseHierarchyTask(CommandContext context,
            string hierarchyName)
        {
            // Matches the exact name; with duplicate names the first wins, and a missing name
            // throws.
            var hierarchyConfiguration = context.Settings.Configuration.Hierarchies.FirstOrDefault(h => h.Name == hierarchyName);
            if (hierarchyConfiguration == null)
            {
                throw new BelroDorException(ErrorCode.HierarchyDoesNotExist, 
                    $"The specified hierarchy '{hierarchyName}' is not found in the configuration file.");
            }
            return CreateUpdateTestCaseHierarchyTask(context, hierarchyConfiguration);
        }

        /// <summary>
        /// One node to process: its suite configuration, the local test cases assigned to it (empty
        /// for added ancestors and extra suites) and whether it is an external suite found under
        /// the root.
        /// </summary>
        protected readonly struct TestSuiteProcessingDetails
        {
            public TestSuiteProcessingDetails(TestSuiteConfiguration testSuiteConfiguration, ProcessedLocalTestCase[] testCases, bool isExternal = false)
            {
                TestSuiteConfiguration = testSuiteConfiguration;
                TestCases = testCases;
                IsExternal = isExternal;
            }

            public TestSuiteConfiguration TestSuiteConfiguration { get; }

            public ProcessedLocalTestCase[] TestCases { get; }

            public bool IsExternal { get; }
        }

        private partial class DeleteAdditionalNodeSubTask : BelroDorTaskBase
        {
            /// <summary>
            /// The owning task supplies the suite manager, the configuration and the trace source
            /// for success messages.
            /// </summary>
            private AdoUpdateTestCaseHierarchyTask _task;
            private ITestSuiteReader _suiteReader;

            /// <summary>
            /// Deletes one suite by ID and plan. Failures are traced and registered and return
            /// Failed, which DeleteAdditionalNodes folds into the overall result without stopping
            /// the other deletions.
            /// </summary>
            public override TaskResult Perform(CommandContext context)
            {
                string GetSuiteDescription() => $"Test Suite '{_suiteReader.Title}' (#{_suiteReader.Id}, Test Plan #{_suiteReader.TestPlanId})";

                try
                {
                    _task._testSuiteManager.DeleteTestSuite(_suiteReader.Id, _suiteReader.TestPlanId);
                    context.Tracer.TraceTaskDoneMessage(_task, $"{GetSuiteDescription()}: deleted because '/hierarchies[]/onAdditionalNodes' is set to 'delete'.", TraceHighlight.SucceededWithChanges);
                    return TaskResult.Succeeded;
                }
                catch (BelroDorException error)
                {
                    context.Tracer.TraceTaskStartMessage(this, $"Deleting {GetSuiteDescription()}...");
                    context.Tracer.TraceTaskDoneWithError(this, $"Failed.", error);
                    context.SummaryAggregator.RegisterAuxiliaryAssetError(new TraceErrorItem($"Error during synchronization of hierarchy '{_task._hierarchyConfiguration.Name}', deleting {GetSuiteDescription()} failed: {error.Message}", error, exception: error));

                    return TaskResult.Failed;
                }
            }
        }
    }
}
