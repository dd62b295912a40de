/*
 * Runs a batch of TaskResult-returning delegates either one after another or across worker tasks
 * that pull from a shared concurrent queue, and merges their results into the numerically highest
 * TaskResult. RunTasks picks the mode: sequential when parallelism is switched off process-wide,
 * the worker count is at most one, or there is at most one action. Each action runs inside its own
 * trace listener parallel session. Both modes stop a loop once its merged result reaches Error or
 * above, but in parallel mode only the affected worker stops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelroDor.Configuration;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;

namespace BelroDor.Utils;

public class ParallelTaskManager
{
    private readonly ITraceListenerProvider _traceListenerProvider;
    private readonly BelroDorConfiguration _configuration;
    private readonly IBelroDorTracer _tracer;
    private const int DefaultWorkerCount = 10;

    /// <summary>
    /// Static, so DisableParallelExecution affects every instance in the process.
    /// </summary>
    private static bool _parallelExecutionDisabled;

    public ParallelTaskManager(ITraceListenerProvider _traceListenerProvider, BelroDorConfiguration _configuration, IBelroDorTracer _tracer)
    {
        this._traceListenerProvider = _traceListenerProvider;
        this._configuration = _configuration;
        this._tracer = _tracer;
    }

    /// <summary>
    /// Configured count if set; otherwise at least 10, or the logical processor count when larger,
    /// e.g. 16 processors gives 16 and 4 gives 10.
    /// </summary>
    public int WorkerCount => _configuration.ToolSettings.ParallelWorkerCount ?? Math.Max(DefaultWorkerCount, AppEnvironment.LogicalProcessorCount);

    public bool ParallelExecutionDisabled => _parallelExecutionDisabled || WorkerCount <= 1;

    public static void DisableParallelExecution()
    {
        _parallelExecutionDisabled = true;
    }

    private Task<TaskResult> StartParallelTask(Func<TaskResult> action)
    {
        return Task.Run(() =>
        {
            using (_traceListenerProvider.StartParallelSession())
                return action();
        });
    }

    private Task<TaskResult>[] StartParallelTasks(Func<TaskResult>[] actions, Action<TaskResult> onTaskFinished = null)
    {
        var sharedQueue = new ConcurrentQueue<Func<TaskResult>>(actions);

        // Never starts more workers than actions, e.g. 3 actions with 10 workers start only 3.
        var batches = Math.Min(WorkerCount, actions.Length);

        _tracer.LogDiag("Parallel", $"Starting {actions.Length} tasks parallel with {batches} workers...");

        // Each worker drains the shared queue until it is empty or its own result reaches Error,
        // so faster workers take more actions.
        return Enumerable.Range(0, batches)
                         .Select(batchIndex => StartParallelTask(() => RunTasksWithSharedQueue(batchIndex, sharedQueue, onTaskFinished)))
                         .ToArray();
    }

    public TaskResult RunTasks(IEnumerable<Func<TaskResult>> actionsEnumerable, Action<TaskResult> onTaskFinished = null)
    {
        var actions = actionsEnumerable.ToArray();
        if (ParallelExecutionDisabled || actions.Length <= 1)
            return RunTasksSequentially(actions, onTaskFinished);

        return RunTasksParallel(actions, onTaskFinished);
    }

    private TaskResult RunTasksParallel(Func<TaskResult>[] actions, Action<TaskResult> onTaskFinished = null)
    {
        _tracer.LogVerbose($"Starting {actions.Length} tasks parallel with up to {WorkerCount} workers...");

        var tasks = StartParallelTasks(actions, onTaskFinished);
        // Blocks until every worker ends, so reading task.Result afterwards does not wait; if an
        // action throws, WaitAll throws an AggregateException instead of returning.
        Task.WaitAll(tasks.Cast<Task>().ToArray());

        _tracer.LogDiag("Parallel", "Parallel task execution finished.");

        // Starting from NotExecuted, the fold keeps the highest result across all workers.
        return tasks.Aggregate(TaskResult.NotExecuted, (result, task) => MergeResults(result, task.Result));
    }

    public TaskResult RunTasksSequentially(IEnumerable<Func<TaskResult>> actions, Action<TaskResult> onTaskFinished = null)
    {
        var actionsArray = actions.ToArray();
        _tracer.LogDiag("Parallel", $"Starting {actionsArray.Length} tasks sequentially...");
        return RunTasksSequentiallyInternal(actionsArray, onTaskFinished);
    }

    /// <summary>
    /// Stops at the first action whose merged result is Error or higher; later actions never run.
    /// </summary>
    private TaskResult RunTasksSequentiallyInternal(ICollection<Func<TaskResult>> actions, Action<TaskResult> onTaskFinished)
    {
        var result = TaskResult.NotExecuted;
        foreach (var action in actions)
        {
            using (_traceListenerProvider.StartParallelSession())
            {
                var actionResult = action();
                if (onTaskFinished != null)
                    onTaskFinished(actionResult);

                result = MergeResults(result, actionResult);
                if (result >= TaskResult.Error)
                    break;
            }
        }

        return result;
    }

    private TaskResult RunTasksWithSharedQueue(int batchIndex, ConcurrentQueue<Func<TaskResult>> sharedQueue, Action<TaskResult> onTaskFinished)
    {
        var result = TaskResult.NotExecuted;
        var tasksExecuted = 0;

        // TryDequeue hands each queued action to exactly one worker.
        while (sharedQueue.TryDequeue(out var action))
        {
            using (_traceListenerProvider.StartParallelSession())
            {
                var actionResult = action();
                if (onTaskFinished != null)
                    onTaskFinished(actionResult);

                result = MergeResults(result, actionResult);
                tasksExecuted++;
                // Only this worker stops; other workers keep dequeuing, so actions can still run
                // after an error.
                if (result >= TaskResult.Error)
                    break;
            }
        }

        _tracer.LogDiag("Parallel", $"Batch #{batchIndex} processed {tasksExecuted} tasks");

        return result;
    }

    /// <summary>
    /// Relies on the enum's numeric order: the larger value wins, e.g. merging NotExecuted with
    /// Error gives Error.
    /// </summary>
    private TaskResult MergeResults(TaskResult result, TaskResult actionResult)
    {
        return (TaskResult)Math.Max((int)result, (int)actionResult);
    }

    public TaskResult RunTasks(CommandContext context, IEnumerable<IBelroDorTask> tasks, Action<TaskResult> onTaskFinished = null)
    {
        // Wraps each task in a closure over the shared context so it fits the delegate-based
        // RunTasks.
        return RunTasks(tasks.Select(t => (Func<TaskResult>)(() => t.Perform(context))), onTaskFinished);
    }

    public TaskResult RunTasksSequentially(CommandContext context, IEnumerable<IBelroDorTask> tasks, Action<TaskResult> onTaskFinished = null)
    {
        return RunTasksSequentially(tasks.Select(t => (Func<TaskResult>)(() => t.Perform(context))), onTaskFinished);
    }
}
