/*
 * Produces the closing summary of a run. The base task stops the aggregator's timer and sends
 * license and summary telemetry unless the run hit a stopping error. It then reports source files
 * left out of the summary and lets the subclass write its own summary. Last, it gives the reason
 * the command failed on warnings or auxiliary failures, followed by the collected continuable
 * failures and warnings. The synchronization subclass prints counts per outcome and per action,
 * highlighted by the most significant outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;

namespace BelroDor.Tasks
{
    public abstract class SummaryTaskBase : BelroDorTaskBase
    {
        protected abstract void ReportSummary(CommandContext context);

        public override TaskResult Perform(CommandContext context)
        {
            // Stopped before anything reads TotalDuration, so the duration reported below is fixed
            // from this point.
            context.SummaryAggregator.StopTimer();

            if (!context.ExecuteResult.IsStoppingError())
            {
                TelemetryServiceEvents.TrackLicenseCommand(TelemetryService.Instance, context.SummaryAggregator);
                TelemetryServiceEvents.TrackCommandSummary(TelemetryService.Instance, context.SummaryAggregator);
            }

            ReportSkippedContainers(context);
            ReportSummary(context);
            return Complete(context);
        }

        protected void ReportSkippedContainers(CommandContext context)
        {
            SummaryAggregator aggregator = context.SummaryAggregator;
            // Both counts of left-out source files are printed only outside verbose mode.
            if (aggregator.OutOfScopeLocalTestCaseContainers > 0 && !context.Tracer.IsVerbose)
            {
                context.Tracer.TraceTaskStartMessage(this, $"{aggregator.OutOfScopeLocalTestCaseContainers} additional source files were out-of-scope (not included in summary).");
            }

            if (aggregator.SkippedLocalTestCaseContainers > 0 && !context.Tracer.IsVerbose)
            {
                context.Tracer.TraceTaskStartMessage(this, $"{aggregator.SkippedLocalTestCaseContainers} additional source files were skipped because of a filter (not included in summary).");
            }

            // When no local test case remained unexcluded, the configured scopes and filters are
            // listed so they can be reviewed.
            if (aggregator.NotExcludedLocalTestCases == 0)
            {
                HintNonMatchingConditions(context);
            }
        }

        private void HintNonMatchingConditions(CommandContext context)
        {
            BelroDorSettings belroDorSettings = context.Settings.AsSyncSettings();

            // Pairs each scope or filter setting with its label and keeps only those that are set;
            // if none are set, nothing is printed.
            var expressions = new[]
                {
                    (belroDorSettings.SourceFileScope, "Source file scope"),
                    (belroDorSettings.TagScope, "Local test case scope condition"),
                    (belroDorSettings.SourceFileFilter, "Source file filter"),
                    (belroDorSettings.LocalTestCaseFilter, "Local test case filter condition")
                }
                .Where(c => c.Item1 != null)
                .ToArray();

            if (expressions.Any())
            {
                context.Tracer.TraceTaskStartMessage(this, "None of the local test cases were processed. Please review the applied scope and filter condition(s):", TraceHighlight.Hint);
                foreach (var expression in expressions)
                {
                    context.Tracer.TraceTaskDoneMessage(this, "* " + expression.Item2 + ": " + expression.Item1.GetDisplayText(), TraceHighlight.Hint);
                }
            }
        }

        protected TaskResult Complete(CommandContext context)
        {
            // Both of these results still end the task as Completed; they only add a summary error
            // explaining why the command failed.
            if (context.ExecuteResult == TaskResult.FailedOnWarning)
            {
                context.Tracer.TraceTaskDoneWithSummaryError(this, "The tasks have been completed with warnings, but the command failed because the --treatWarningsAsErrors option or the 'toolSettings/treatWarningsAsErrors' setting was enabled.");
            }
            if (context.ExecuteResult == TaskResult.AuxiliaryAssetError)
            {
                context.Tracer.TraceTaskDoneWithSummaryError(this, $"The Test Case synchronization has been completed, but the command failed because of failures in auxiliary tasks.");
            }

            // Continuable failures and warnings collected during the run are reported after any
            // failure reason, whatever the result.
            context.Tracer.AsBelroDorTracer().TraceContinuableFailures(this, context.SummaryAggregator.GetContinuableFailureMessages(context.Tracer));
            context.Tracer.AsBelroDorTracer().TraceWarnings(this, context.SummaryAggregator.GetWarningMessages(context.Tracer));

            return TaskResult.Completed;
        }
    }

    [BelroDorTask(TaskExecutionOrder.Initialization, RunForFailedAndQuit = true)]
    public class SynchronizationSummaryTask : SummaryTaskBase
    {
        protected override void ReportSummary(CommandContext context)
        {
            SummaryAggregator summaryAggregator = context.SummaryAggregator;

            // After a stopping error only the failure line is printed and all counts are skipped.
            if (context.ExecuteResult.IsStoppingError())
            {
                context.Tracer.TraceTaskStartMessage(this, $"Synchronization failed.", TraceHighlight.Failure, true);
                return;
            }

            context.Tracer.TraceTaskStartMessage(this, $"Synchronization completed in {context.SummaryAggregator.TotalDuration.TotalSeconds:0.0}s");
            // The first match wins, in this order: errors, synchronized, warnings, skipped. For
            // example, 3 synchronized with 1 warning is highlighted as Positive, not Warning.
            TraceHighlight highlight = summaryAggregator.HasErrors ? TraceHighlight.Failure :
                summaryAggregator.HasSynchronized ? TraceHighlight.Positive :
                summaryAggregator.HasWarnings ? TraceHighlight.Warning :
                summaryAggregator.HasSkipped ? TraceHighlight.Skipped :
                TraceHighlight.Default;

            // The out-of-scope count is appended only when there are any.
            string outOfScopeItems = summaryAggregator.HasOutOfScope ? $", {summaryAggregator.OutOfScopeLocalTestCases} out-of-scope" : "";
            context.Tracer.TraceTaskDoneMessage(this, $"{summaryAggregator.AnalyzedLocalTestCases} scenarios analyzed: {summaryAggregator.SynchronizedLocalTestCases} synchronized{GetActionList(summaryAggregator.SynchronizedLocalTestCasesByAction)}, {summaryAggregator.UpToDateLocalTestCases} up-to-date, {summaryAggregator.FailedLocalTestCases} failed, {summaryAggregator.SkippedLocalTestCases} skipped{outOfScopeItems}", highlight, true);

            // Shown only when nothing was synchronized or failed, at least one scenario was
            // up-to-date, and there were no warnings.
            if (summaryAggregator.SynchronizedLocalTestCases + summaryAggregator.FailedLocalTestCases == 0 && summaryAggregator.UpToDateLocalTestCases > 0 && !summaryAggregator.HasWarnings)
            {
                context.Tracer.TraceTaskDoneMessage(this, $"All scenarios were up-to-date!", TraceHighlight.Skipped);
            }
        }

        private string GetActionList(IDictionary<ScenarioAction, int> scenariosByAction)
        {
            if (!scenariosByAction.Any())
            {
                return "";
            }

            // Each entry becomes its lowercased key and its count, e.g. two entries give " (a: 2,
            // b: 1)"; an empty dictionary returns "" earlier, so no empty parentheses appear.
            string content = string.Join(", ", scenariosByAction.Select(sba => $"{sba.Key.ToString().ToLowerInvariant()}: {sba.Value}"));
            return " (" + content + ")";
        }
    }
}
