/*
 * Formats task progress, warnings and errors and sends them to a trace listener with an indent
 * level; debug lines are written only at verbose output level. Task start and done messages set
 * the default indent that later hints and warnings use. TraceTaskStarted and TraceTaskCompleted
 * drive the shared TaskTimer, so they are meant to come in pairs. Warnings are also registered
 * with the optional summary aggregator.
 */
using System;
using System.Text;
using BelroDor.AzureDevOps.Synchronizer.EventTracking;
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.Tasks.Infrastructure;

#nullable enable
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public class BelroDorTracer
    {
        private readonly SyncSettings _settings;
        private readonly TaskTimer _taskTimer;
        private readonly ITraceListener _traceListener;
        private readonly SummaryAggregator? _summaryAggregator;
        public TimeSpan TotalDuration => _taskTimer.TotalDuration;

        public BelroDorTracer(SyncSettings settings,
            TaskTimer taskTimer,
            ITraceListener traceListener,
            SummaryAggregator? summaryAggregator = null)
        {
            _settings = settings;
            _taskTimer = taskTimer;
            _traceListener = traceListener;
            _summaryAggregator = summaryAggregator;
        }

        /// <summary>
        /// Indent used by TraceHint and TraceWarning; set by task start and done messages.
        /// </summary>
        private int currentDefaultIndent = 0;

        private void WriteLine(string message, int indent = 0, TraceHighlight highlight = TraceHighlight.Normal)
        {
            _traceListener.WriteLine(message, indent, highlight);
        }

        /// <summary>
        /// Debug lines get a "# " prefix, and an exception is written one line below, indented by
        /// four spaces.
        /// </summary>
        public void LogDebug(string message, Exception? ex = null)
        {
            if (_settings.OutputLevel >= OutputLevel.Verbose)
            {
                WriteLine("# " + message, highlight: TraceHighlight.Verbose);
                if (ex != null)
                    WriteLine("    " + ex, highlight: TraceHighlight.Verbose);
            }
        }

        /// <summary>
        /// Tasks at level AggregatedTests or above are indented 2, all others 0; their inner
        /// messages go one level deeper.
        /// </summary>
        private int GetTaskIndent(IBelroDorTask task)
        {
            return task.Level >= TaskLevel.AggregatedTests ? 2 : 0;
        }

        /// <summary>
        /// The default indent moves one level past the task, e.g. an aggregated-tests task starts
        /// at 2 and later hints and warnings print at 3.
        /// </summary>
        public void TraceTaskStartMessage(IBelroDorTask task, string message,
            TraceHighlight highlight = TraceHighlight.Normal)
        {
            var indent = GetTaskIndent(task);
            WriteLine(message, indent, highlight);
            currentDefaultIndent = indent + 1;
        }

        public void TraceTaskMessage(IBelroDorTask task, string message,
            TraceHighlight highlight = TraceHighlight.Normal)
        {
            var indent = GetTaskIndent(task);
            WriteLine(message, indent + 1, highlight);
        }

        /// <summary>
        /// A null message skips the line, while the default empty string writes a blank line at the
        /// inner indent. The default indent returns to the task's own level.
        /// </summary>
        public void TraceTaskDoneMessage(IBelroDorTask task, string? message = "",
            TraceHighlight highlight = TraceHighlight.Normal,
            Exception? exception = null)
        {
            var indent = GetTaskIndent(task);
            if (message != null)
                WriteLine(message, indent + 1, highlight);

            if (exception != null)
            {
                WriteException(indent + 1, exception);
            }
            currentDefaultIndent = indent;
        }

        /// <summary>
        /// The exception is flattened first, and its inner chain is listed under "Underlying
        /// errors". The full ToString is printed only for unhandled errors, and the help line only
        /// when not a warning. The stack trace always goes through LogDebug, so it shows only at
        /// verbose level.
        /// </summary>
        private void WriteException(int indentLevel, Exception exception, bool unhandled = false, bool warning = false)
        {
            var traceHighlight = warning ? TraceHighlight.Warning : TraceHighlight.Error;
            var exceptionToShow = EventTracker.FlattenAggregateException(exception);
            WriteLine("ERROR: " + exceptionToShow.Message, indentLevel, highlight: traceHighlight);
            if (exceptionToShow.InnerException != null)
            {
                WriteLine("  Underlying errors:", indentLevel, highlight: traceHighlight);
                WriteLine(GetErrorMessageChain(exceptionToShow.InnerException), indentLevel,
                    highlight: traceHighlight);
            }

            if (unhandled)
                WriteLine(exception.ToString(), indentLevel, highlight: traceHighlight);

            if (!warning)
                WriteLine(
                    "Check http://help.example/belrodor-troubleshooting for hints on typical errors or use --verbose option for detailed diagnostic information.",
                    indentLevel);
            LogDebug("Exception stack trace:");
            LogDebug(exception.ToString());
        }

        /// <summary>
        /// For an outer message "A" with inner "B" the result is "    A" and "    B" on two lines;
        /// trailing whitespace is trimmed and a null exception gives an empty string.
        /// </summary>
        public static string GetErrorMessageChain(Exception? ex)
        {
            var result = new StringBuilder();
            for (; ex != null; ex = ex.InnerException)
            {
                result.Append("    ");
                result.AppendLine(ex.Message);
            }

            return result.ToString().TrimEnd();
        }

        public void TraceTaskSkipped(IBelroDorTask task)
        {
            LogDebug($"Skipping task {task} because of previous errors.");
        }

        public void TraceTaskStarted(IBelroDorTask task)
        {
            _taskTimer.StartTask();
            LogDebug($"Starting task {task}...");
        }

        /// <summary>
        /// EndTask also records this duration for the timer's average.
        /// </summary>
        public void TraceTaskCompleted(IBelroDorTask task, TaskResult result)
        {
            var taskDuration = _taskTimer.EndTask();
            LogDebug($"Task {task} finished with result {result} in {taskDuration.TotalSeconds:0.0}s");
        }

        /// <summary>
        /// The error header is written at indent 0 and the details at indent 1, including the full
        /// exception text.
        /// </summary>
        public void TraceUnhandledException(Exception exception)
        {
            LogDebug($"Unhandled exception: {exception}");
            WriteLine("Unhandled error occured. Please report this error to support@vendor.example", highlight: TraceHighlight.Error);
            WriteException(1, exception, unhandled: true);
        }

        public string GetPathForTrace(IFeatureFileInput featureFileInput)
        {
            return GetPathForTrace(featureFileInput.ProjectRelativePath);
        }

        /// <summary>
        /// Paths are returned unchanged.
        /// </summary>
        public string GetPathForTrace(string path)
        {
            return path;
        }

        public void TraceHint(string message)
        {
            WriteLine(message, currentDefaultIndent, highlight: TraceHighlight.Warning);
        }

        /// <summary>
        /// The aggregator receives the message without the "Warning: " prefix.
        /// </summary>
        public void TraceWarning(string message)
        {
            WriteLine("Warning: " + message, currentDefaultIndent, highlight: TraceHighlight.Warning);
            _summaryAggregator?.RegisterWarning(message);
        }

        /// <summary>
        /// An empty array writes nothing, not even the header; each message is one level deeper
        /// than the header.
        /// </summary>
        public void TraceWarnings(IBelroDorTask task, string[] warningMessages)
        {
            if (warningMessages.Length == 0)
                return;

            var level = GetTaskIndent(task) + 1;
            WriteLine("Warnings:", level, highlight: TraceHighlight.Warning);
            foreach (var warning in warningMessages)
                WriteLine(warning, level + 1, highlight: TraceHighlight.Warning);
        }
    }
}
