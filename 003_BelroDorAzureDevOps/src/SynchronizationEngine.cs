/*
 * Runs one synchronization command as a queue of tasks that share a context. Initialize builds the
 * object container, fills SyncSettings from the configuration and resolves the engine from it.
 * Each Perform method marks the context with its SyncAction, registers the
 * ILocalTestCaseTaskFactory for that action where it needs one, and enqueues the common
 * initialization tasks (usually followed by connect) and then its own tasks before calling
 * ExecuteTasks. ExecuteTasks drains the queue, running or skipping each task based on the worst
 * result so far and the level of any task that failed hard, and maps the aggregate TaskResult to a
 * CommandResult.
 */
using System;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.EventTracking;
using BelroDor.AzureDevOps.Tasks;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.PublishTestResults;
using BelroDor.AzureDevOps.Tasks.ReLink;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;
using Microsoft.VisualStudio.Services.Common;
using BoDi;
using BelroDor.AzureDevOps.Synchronization;

namespace BelroDor.AzureDevOps
{
    /// <summary>
    /// Entry point for the application code.
    /// </summary>
    public class SynchronizationEngine
    {
        /// <summary>
        /// Filled by the Perform methods and drained by ExecuteTasks until DequeueTask returns
        /// null.
        /// </summary>
        private readonly TaskQueue _taskQueue;

        /// <summary>
        /// Passed to every task's Perform. It also carries the SyncAction, the aggregate
        /// ExecuteResult, the object container, the summary aggregator and the license that this
        /// class reads.
        /// </summary>
        private readonly SynchronizationContext _context;

        /// <summary>
        /// Collects and traces object model events generated during synchronization. 
        /// </summary>
        public BelroDorTracer Tracer { get { return _tracer; } }

        private readonly BelroDorTracer _tracer;

        /// <summary>
        /// Normally called by the container in Initialize, so all three arguments come from its
        /// registrations.
        /// </summary>
        public SynchronizationEngine(TaskQueue taskQueue, BelroDorTracer tracer, SynchronizationContext context)
        {
            _taskQueue = taskQueue;
            _tracer = tracer;
            _context = context;
        }

        /// Initializes the SynchronizationEngine by opening BelroDorConfiguration using the ToolSettings provided.
        public static SynchronizationEngine Initialize(BelroDorConfiguration configuration, Action<IObjectContainer> customizeContainer = null, Action<IObjectContainer, BelroDorProduct> customizeContainerForProduct = null)
        {
            // A new container is created on each call. The configuration is registered first so
            // that any type resolved later can take it as a dependency.
            var objectContainer = new ObjectContainer();
            objectContainer.RegisterInstanceAs(configuration);

            // The defaults are registered before customizeContainer runs, so the callback sees
            // them and can add to them.
            DependencyManager.ConfigureContainer(objectContainer);
            if (customizeContainer != null)
            {
                customizeContainer(objectContainer);
            }

            var syncSettings = objectContainer.Resolve<SyncSettings>();
            // Settings are copied from the configuration before the product callback runs, so that
            // callback receives the configured Product.
            syncSettings.OutputLevel = configuration.ToolSettings.OutputLevel;
            syncSettings.Product = configuration.Product;

            if (customizeContainerForProduct != null)
            {
                customizeContainerForProduct(objectContainer, syncSettings.Product);
            }

            // The engine is resolved from the container rather than constructed directly, which
            // wires in the registered TaskQueue, tracer and context.
            return objectContainer.Resolve<SynchronizationEngine>();
        }

        /// <summary>
        /// Setup the common task queue items for starting synchronization with TFS.
        /// Initialize and then connect.
        /// </summary>
        private void EnqueueCommonConnectTasks()
        {
            EnqueueCommonInitTasks();
            // Connect is enqueued only after all the initialization tasks.
            _taskQueue.EnqueueTask<TfsConnectTask>();
        }

        private void EnqueueCommonInitTasks()
        {
            _taskQueue.EnqueueTask<ICheckConfigurationTask>();
            // Enqueued with a condition on the context. For on-demand resolved tasks, ExecuteTask
            // evaluates the condition when the task's turn comes and returns NotExecuted if it
            // yields false.
            _taskQueue.EnqueueConditionedTask<LoadPluginsTask>(LoadPluginsTask.ShouldLoadPlugins);
            _taskQueue.EnqueueTask<CheckLicenseTask>();
            _taskQueue.EnqueueTask<ReportOutdatedReleaseUsageTask>();
            _taskQueue.EnqueueTask<ReportConfigurationTask>();
            _taskQueue.EnqueueTask<SyncStartEventTask>();
        }
        
        /// <summary>
        /// Enqueues a list of tasks which need to be run to pushing all the local scenarios to TFS.
        /// </summary>
        public CommandResult PerformPush()
        {
            // SyncAction is set first because ExecuteTasks reports it to telemetry. Registering
            // PushTaskFactory in the context's container makes tasks resolved later receive it as
            // their ILocalTestCaseTaskFactory.
            _context.SyncAction = SyncAction.Push;
            _context.ObjectContainer.RegisterTypeAs<PushTaskFactory, ILocalTestCaseTaskFactory>();
            // The placeholder is handed to LoadProjectTask and then enqueued itself as a marker
            // for the BeforeLoadSources position. ExecuteTasks passes over any IPlaceholderTask
            // entry without running it.
            var loadProjectTaskPlaceholder = new PlaceholderTask(SynchronizationTaskPosition.BeforeLoadSources);
            EnqueueCommonConnectTasks();
            _taskQueue.EnqueueConditionedTask<TfsLoadTestSuiteScopeTask>(TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites);
            _taskQueue.EnqueueTask<LoadProjectTask>(loadProjectTaskPlaceholder);
            _taskQueue.EnqueueTask(loadProjectTaskPlaceholder);
            // Uses the same condition as the load step above, so suite scope is updated only under
            // the condition that also governs loading it.
            _taskQueue.EnqueueConditionedTask<TfsUpdateTestSuiteScopeTask>(TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites);
            // Context resources are released before the summary and license summary tasks run.
            _taskQueue.EnqueueTask<DisposeContextResourcesTask>();
            _taskQueue.EnqueueTask<SynchronizationSummaryTask>();
            _taskQueue.EnqueueConditionedTask<LogSummaryTask>(LogSummaryTask.ShouldHaveLogSummary);
            _taskQueue.EnqueueTask<CheckLicenseSummaryTask>();

            return ExecuteTasks();
        }

        /// <summary>
        /// Enqueues a list of tasks which need to be run to pull the cases from TFS to scenarios.
        /// </summary>
        public CommandResult PerformPull()
        {
            _context.SyncAction = SyncAction.Pull;
            _context.ObjectContainer.RegisterTypeAs<PullTaskFactory, ILocalTestCaseTaskFactory>();
            var loadProjectTaskPlaceholder = new PlaceholderTask(SynchronizationTaskPosition.BeforeLoadSources);
            EnqueueCommonConnectTasks();
            _taskQueue.EnqueueConditionedTask<TfsLoadTestSuiteScopeTask>(TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites);
            _taskQueue.EnqueueTask<LoadProjectTask>(loadProjectTaskPlaceholder);
            _taskQueue.EnqueueTask(loadProjectTaskPlaceholder);
            // Creating scenarios from test cases is gated on the same test-suite condition as
            // loading the suite scope.
            _taskQueue.EnqueueConditionedTask<CreateScenariosFromTestCasesTask>(TfsLoadTestSuiteScopeTask.ShouldSynchronizeTestSuites);
            _taskQueue.EnqueueTask<DisposeContextResourcesTask>();
            _taskQueue.EnqueueTask<SynchronizationSummaryTask>();
            _taskQueue.EnqueueConditionedTask<LogSummaryTask>(LogSummaryTask.ShouldHaveLogSummary);
            _taskQueue.EnqueueTask<CheckLicenseSummaryTask>();

            return ExecuteTasks();
        }

        /// <summary>
        /// Enqueues a list of tasks which need to be run to publish test results to TFS.
        /// </summary>
        public CommandResult PerformPublishTestResults()
        {
            _context.SyncAction = SyncAction.PublishTestResults;
            _context.ObjectContainer.RegisterTypeAs<PublishTestResultsTaskFactory, ILocalTestCaseTaskFactory>();
            var loadProjectTaskPlaceholder = new PlaceholderTask(SynchronizationTaskPosition.BeforeLoadSources);
            EnqueueCommonConnectTasks();
            // Test results are loaded before any suite, build, run configuration or point lookups,
            // and the test run is created only after the project load.
            _taskQueue.EnqueueTask<LoadTestResultTask>();
            _taskQueue.EnqueueConditionedTask<TfsLoadTestSuiteForPublishTask>(TfsLoadTestSuiteForPublishTask.ShouldLoadTestSuiteForPublish);
            _taskQueue.EnqueueConditionedTask<TfsLoadTestSuitesForMultiSuitePublishTask>(TfsLoadTestSuitesForMultiSuitePublishTask.ShouldLoadTestSuitesForMultiSuitePublish);
            _taskQueue.EnqueueConditionedTask<TfsLoadBuildTask>(TfsLoadBuildTask.ShouldLoadBuild);
            _taskQueue.EnqueueTask<TfsLoadTestRunConfigurationTask>();
            _taskQueue.EnqueueConditionedTask<TfsLoadTestSuitePointsTask>(TfsLoadTestSuitePointsTask.ShouldLoadTestSuitePoints);
            _taskQueue.EnqueueTask<LoadProjectTask>(loadProjectTaskPlaceholder);
            _taskQueue.EnqueueTask(loadProjectTaskPlaceholder);
            _taskQueue.EnqueueTask<TfsCreateTestRunTask>();
            _taskQueue.EnqueueTask<DisposeContextResourcesTask>();
            _taskQueue.EnqueueTask<PublishSummaryTask>();
            _taskQueue.EnqueueConditionedTask<LogSummaryTask>(LogSummaryTask.ShouldHaveLogSummary);
            _taskQueue.EnqueueTask<CheckLicenseSummaryTask>();

            return ExecuteTasks();
        }

        private CommandResult ExecuteTasks()
        {
            // The using block disposes the telemetry operation however the method exits.
            using (var telemetryOperation = TelemetryServiceEvents.StartSyncAction(TelemetryService.Instance, _context.SyncAction))
            {
                _tracer.LogVerbose(AppEnvironment.GetAppEnvironmentSummary());

                // Reset before the loop because the aggregate below only ever rises from its
                // starting value.
                _context.ExecuteResult = TaskResult.Completed;
                IBelroDorTask task;
                // int.MaxValue lets every task pass the level check until one ends at
                // FailedAndQuit or worse. From then on, only tasks with a lower Level than that
                // task qualify. For example, if a Level 3 task fails hard, requiredLevel becomes 3
                // and a later Level 5 task is skipped.
                int? requiredLevel = int.MaxValue;
                while ((task = _taskQueue.DequeueTask()) != null)
                {
                    // Placeholder entries are neither run nor traced, and they are not counted in
                    // the aggregate.
                    if (task is IPlaceholderTask)
                    {
                        continue;
                    }

                    TaskResult taskResult;
                    // Once any result reaches FailedAndQuit, the aggregate stays at or above it.
                    // After that, even a lower-level task runs only if it sets
                    // RunForFailedAndQuit.
                    if (task.Level < requiredLevel && (_context.ExecuteResult < TaskResult.FailedAndQuit || task.RunForFailedAndQuit))
                    {
                        taskResult = ExecuteTask(task);
                    }
                    else
                    {
                        // A skipped task is traced as skipped because of earlier errors, and
                        // Skipped still feeds the aggregate below.
                        taskResult = TaskResult.Skipped;
                        _tracer.TraceTaskSkippedBecauseOfPreviousErrors(task);
                    }

                    if (taskResult >= TaskResult.FailedAndQuit)
                    {
                        // The failing task's Level becomes the cut-off for every later task.
                        requiredLevel = task.Level;
                    }

                    // Keeps the most severe result seen, relying on TaskResult values rising with
                    // severity. For example, Completed, then CompletedWithWarning, then Completed
                    // leaves CompletedWithWarning.
                    _context.ExecuteResult = taskResult > _context.ExecuteResult ? taskResult : _context.ExecuteResult;
                }

                // Waits for tracked events before the result is computed and returned.
                EventTracker.WaitToFinish();

                var commandResult = GetCommandResult(_context.ExecuteResult);

                telemetryOperation.SetResult(commandResult);

                _tracer.LogVerbose($"Command execution completed with result '{commandResult}' (task aggregate result: '{_context.ExecuteResult}')");

                return commandResult;
            }
        }

        /// <summary>
        /// A failure to resolve an on-demand task is tracked and traced as if the task had started
        /// and completed with FailedAndQuit. The null return makes ExecuteTask report
        /// UnhandledError.
        /// </summary>
        private IBelroDorTask ResolveTask(IOnDemandResolvedTask onDemandResolvedTask)
        {
            try
            {
                return onDemandResolvedTask.ResolveTask();
            }
            catch (Exception ex)
            {
                EventTracker.TrackError(ex);
                TelemetryServiceEvents.TrackUnhandledError(TelemetryService.Instance, ex);
                _tracer.TraceTaskStarted(onDemandResolvedTask);
                _tracer.TraceUnhandledException(ex);
                _tracer.TraceTaskCompleted(onDemandResolvedTask, TaskResult.FailedAndQuit);
                return null;
            }
        }

        /// <summary>
        /// Checks thresholds in order and returns at the first one reached, so a result that
        /// reaches ConfigurationError maps to ConfigurationError whatever lower thresholds it also
        /// passes. A result below CompletedWithWarning, such as Completed, maps to Completed.
        /// </summary>
        private CommandResult GetCommandResult(TaskResult taskResult)
        {
            if (taskResult >= TaskResult.ConfigurationError)
            {
                return CommandResult.ConfigurationError;
            }

            if (taskResult >= TaskResult.UnhandledError)
            {
                return CommandResult.UnhandledError;
            }

            if (taskResult >= TaskResult.FailedAndQuit)
            {
                return CommandResult.Errors;
            }

            if (taskResult >= TaskResult.TestCaseErrors)
            {
                return CommandResult.TestCaseErrors;
            }

            if (taskResult >= TaskResult.CompletedWithWarning)
            {
                return CommandResult.Warnings;
            }

            return CommandResult.Completed;
        }

        /// <summary>
        /// Returns NotExecuted for an on-demand task whose condition is false, and UnhandledError
        /// if resolution or Perform throws. It returns FailedAndQuit when the license limit stops
        /// the task; otherwise it returns Perform's result, raised to CompletedWithWarning if the
        /// task added warnings.
        /// </summary>
        private TaskResult ExecuteTask(IBelroDorTask task)
        {
            if (task is IOnDemandResolvedTask onDemandResolvedTask)
            {
                // A null Condition yields null, which is not equal to false, so only an explicit
                // false stops the task, and nothing is traced for it.
                if (onDemandResolvedTask.Condition?.Invoke(_context) == false)
                {
                    return TaskResult.NotExecuted;
                }
                task = ResolveTask(onDemandResolvedTask);
                if (task == null)
                {
                    return TaskResult.UnhandledError;
                }
            }

            TaskResult taskResult;
            try
            {
                _tracer.TraceTaskStarted(task);
                // Tasks at Level 4 and above are checked against the license scenario limits
                // before they run. A stopped task returns FailedAndQuit at once, without
                // TraceTaskCompleted.
                if (task.Level >= 4 && !CheckOverLicenseLimit(task))
                {
                    return TaskResult.FailedAndQuit;
                }

                // Takes a snapshot of the warning count. A task that returns Completed but raises
                // the count, say from 2 to 3, is reported as CompletedWithWarning.
                int warningCount = _context.SummaryAggregator.WarningCount;
                taskResult = task.Perform(_context);
                if (taskResult == TaskResult.Completed && _context.SummaryAggregator.WarningCount > warningCount)
                {
                    taskResult = TaskResult.CompletedWithWarning;
                }
            }
            catch (Exception receivedException)
            {
                // Authorization failures get an explanatory message instead of being tracked and
                // traced as unhandled exceptions. Both paths end as UnhandledError.
                if (IsAuthError(receivedException))
                {
                    _tracer.TraceTaskDoneMessage(task, "You are not authorized to perform this action on Azure DevOps server. This can be caused by wrong credentials, insufficient permissions or missing Personal Access Token scope. See https://help.example/belrodor-auth for details.", TraceHighlight.Error, receivedException);
                }
                else
                {
                    EventTracker.TrackError(receivedException);
                    TelemetryServiceEvents.TrackUnhandledError(TelemetryService.Instance, receivedException);
                    _tracer.TraceUnhandledException(receivedException);
                }

                taskResult = TaskResult.UnhandledError;
            }

            _tracer.TraceTaskCompleted(task, taskResult);
            return taskResult;
        }

        private bool IsAuthError(Exception receivedException)
        {
            // The exception returned by FlattenAggregateException, not the received one, is the
            // one tested for VssUnauthorizedException.
            var innerException = receivedException.FlattenAggregateException();
            return innerException is VssUnauthorizedException;
        }

        /// <summary>
        /// Returns false, after tracking and tracing the hit, when the license's scenario limit is
        /// exceeded; true lets the task run.
        /// </summary>
        private bool CheckOverLicenseLimit(IBelroDorTask task)
        {
            if (_context.License == null)
            {
                // if license is null, we assume valid license -> no limit
                return true;
            }

            // LicenseType is compared by order: types at or below Trial30Days are held to
            // ScenarioLimit30, and the next check holds types at or below Trial13DaysLimited to
            // ScenarioLimit300. The comparison is strict, so a SuccessfulScenarios count equal to
            // the limit still passes. The events record ProcessedScenarios, not the successful
            // count checked here.
            if (_context.License.LicenseType <= LicenseType.Trial30Days && _context.SummaryAggregator.SuccessfulScenarios > LicenseManager.ScenarioLimit30)
            {
                EventTracker.TrackScenarioLimitHit(_context.License.LicenseType, _context.SummaryAggregator.ProcessedScenarios);
                TelemetryServiceEvents.TrackLocalTestCaseLimitHit(TelemetryService.Instance, _context.SummaryAggregator.ProcessedScenarios);
                _tracer.TraceTaskDoneMessage(task, $"Your license type does not allow synchronizing more than {LicenseManager.ScenarioLimit30} scenarios.", TraceHighlight.Error);
                return false;
            }

            if (_context.License.LicenseType <= LicenseType.Trial13DaysLimited && _context.SummaryAggregator.SuccessfulScenarios > LicenseManager.ScenarioLimit300)
            {
                EventTracker.TrackScenarioLimitHit(_context.License.LicenseType, _context.SummaryAggregator.ProcessedScenarios);
                TelemetryServiceEvents.TrackLocalTestCaseLimitHit(TelemetryService.Instance, _context.SummaryAggregator.ProcessedScenarios);
                _tracer.TraceTaskDoneMessage(task, $"Your license type does not allow synchronizing more than {LicenseManager.ScenarioLimit300} scenarios.", TraceHighlight.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enqueues a list of tasks which need to be run evaluate the license information.
        /// </summary>
        public CommandResult PerformLicenseCheck()
        {
            // Runs only the initialization tasks plus the log and license summaries; no connection
            // is made and no task factory is registered.
            _context.SyncAction = SyncAction.LicenseCheck;
            EnqueueCommonInitTasks();
            _taskQueue.EnqueueConditionedTask<LogSummaryTask>(LogSummaryTask.ShouldHaveLogSummary);
            _taskQueue.EnqueueTask<CheckLicenseSummaryTask>();

            return ExecuteTasks();
        }

        public CommandResult PerformReLink()
        {
            _context.SyncAction = SyncAction.ReLink;
            _context.ObjectContainer.RegisterTypeAs<ReLinkTaskFactory, ILocalTestCaseTaskFactory>();
            var loadProjectTaskPlaceholder = new PlaceholderTask(SynchronizationTaskPosition.BeforeLoadSources);
            EnqueueCommonConnectTasks();
            // Clone operation detection and loading are enqueued after connect and before the
            // project load.
            _taskQueue.EnqueueTask<DetectAdoCloneOperationTask>();
            _taskQueue.EnqueueTask<LoadAdoCloneOperationTask>();
            _taskQueue.EnqueueConditionedTask<LoadAdditionalWorkItemClonesTask>(LoadAdditionalWorkItemClonesTask.ShouldLoadAdditionalWorkItemClones);
            _taskQueue.EnqueueTask<LoadProjectTask>(loadProjectTaskPlaceholder);
            _taskQueue.EnqueueTask(loadProjectTaskPlaceholder);
            // The configuration file update is conditioned and comes after the project load.
            _taskQueue.EnqueueConditionedTask<ReLinkUpdateConfigurationFileTask>(ReLinkUpdateConfigurationFileTask.ShouldUpdateConfigurationFile);
            _taskQueue.EnqueueTask<DisposeContextResourcesTask>();
            _taskQueue.EnqueueTask<ReLinkSummaryTask>();
            _taskQueue.EnqueueConditionedTask<LogSummaryTask>(LogSummaryTask.ShouldHaveLogSummary);
            _taskQueue.EnqueueTask<CheckLicenseSummaryTask>();

            return ExecuteTasks();
        }

    }
}
