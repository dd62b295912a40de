/*
 * Reports the outcome of a publish-test-results run. If a stopping error occurred, it prints only
 * a failure line. Otherwise it sends publish telemetry and prints the duration and per-scenario
 * counts, with a highlight chosen by precedence. DisplayPublishDiagDetails is a static helper that
 * lists the loaded results and the considered scenarios, and TraceMax3 shortens long lists.
 */
using JetBrains.Annotations;
using BelroDor.Analyzing.Extensions;
using BelroDor.Integration.TestExecution;
using BelroDor.PublishTestResults;
using BelroDor.PublishTestResults.Matchers;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Telemetry;
using BelroDor.Tracing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Tasks.PublishTestResults
{
    [BelroDorTask(0,RunForFailedAndQuit = true)]
    public class PublishSummaryTask : SummaryTaskBase
    {
        private readonly PublishTestResultContext _publishTestResultContext;

        public PublishSummaryTask(PublishTestResultContext publishTestResultContext)
        {
            _publishTestResultContext = publishTestResultContext;
        }

        protected override void ReportSummary(CommandContext context)
        {
            if (context.ExecuteResult.IsStoppingError()) //already reported, no need to duplicate 
            {
                // Returns before telemetry, so failed runs send no publish details.
                context.Tracer.TraceTaskStartMessage(this, "Publishing test results failed.", TraceHighlight.Exception, true);
                return;
            }

            //telemetry - publish
            TelemetryServiceEvents.TrackPublishDetails(TelemetryService.Instance,
                _publishTestResultContext.LocalTestRun.TestFrameworkIdentifier,
                _publishTestResultContext.TestRunnerResultMatcher.ServiceDescription,
                context.Settings.Configuration.PublishTestResults.TestResult.ResultFormat,
                _publishTestResultContext.LocalTestRun.GetTestResultCount());

            context.Tracer.TraceTaskStartMessage(this, $"Publishing test results completed in {context.SummaryAggregator.TotalDuration.TotalSeconds:0.0}s");
            // Precedence is errors, then synchronized, then warnings, then skipped, otherwise
            // verbose. A run with both errors and successes is therefore highlighted as Exception.
            var highlight = context.SummaryAggregator.HasErrors
                                ? TraceHighlight.Exception
                                : context.SummaryAggregator.HasSynchronized
                                    ? TraceHighlight.Success
                                    : context.SummaryAggregator.HasWarnings
                                        ? TraceHighlight.Warning
                                        : context.SummaryAggregator.HasSkipped
                                            ? TraceHighlight.Skipped
                                            : TraceHighlight.Verbose;
            context.Tracer.TraceTaskDoneMessage(this, $"{context.SummaryAggregator.AnalyzedLocalTestCases} scenarios analyzed, {context.SummaryAggregator.SucceededLocalTestCases} published ({context.SummaryAggregator.SuccessfullyProcessedTests} tests), {context.SummaryAggregator.FailedLocalTestCases} failed, {context.SummaryAggregator.SkippedLocalTestCases} skipped", highlight, true);
        }

        /// <summary>
        /// The list is shortened to 3 items only on an interactive console without verbose output;
        /// otherwise every item is traced.
        /// </summary>
        private static void TraceMax3<T>(List<T> items,Action<T> traceAction, Func<T, string> orderBy, CommandContext context, IBelroDorTask task)
        {
            // The full list is traced in its original order. Only the shortened form is sorted.
            if (items.Count <= 3 || context.Tracer.IsVerbose || !ConsoleCapabilities.IsInteractiveMode())
            {
                items.ForEach(traceAction);
                return;
            }

            // For example, 10 items on an interactive, non-verbose console: the first 3 by orderBy
            // are traced, followed by "7 additional items found...".
            foreach (var definition in items.OrderBy(orderBy).Take(3))
            {
                traceAction(definition);
            }

            context.Tracer.TraceTaskDoneMessage(task, $"    {items.Count - 3} additional items found. To show them all, please rerun the command with the --verbose (-v) option.");
        }

        /// <summary>
        /// Reads context.PublishTestResultContext, which the PublishTestResultContext constructor
        /// assigns, so a context must have been created before this is called.
        /// </summary>
        public static void DisplayPublishDiagDetails(CommandContext context, IBelroDorTask task)
        {
            context.Tracer.TraceTaskDoneMessage(task, "Test result publish analysis summary:");
            context.Tracer.TraceTaskDoneMessage(task, "");

            context.Tracer.TraceTaskDoneMessage(task, "  Test results loaded from the provided result file(s)");

            TraceMax3(context.PublishTestResultContext.LocalTestRun.TestResults, testResult =>
            {
                var results = testResult.GetFlattenLeafResults().ToArray();
                context.Tracer.TraceTaskDoneMessage(task, $"    - <name>: '{testResult.GetTestName()}', <className>: '{testResult.ClassName}', <methodName>: '{testResult.MethodName}', results: {results.Length} - {string.Join(",", results.Select(r => r.Outcome))}");

                // Indexes are shown 1-based, so the first leaf result prints as "Result #1".
                foreach (var t in results.Select((r,i) => (Result:r,Index:i+1)))
                {
                    var properties = t.Result.GetProperties().ToArray();
                    string propertiesText = properties.Any() ? ", properties: " + string.Join(",", properties.Select(p => $"{p.Key}={p.Value}")) : "";
                    context.Tracer.TraceTaskDoneMessage(task, $"      - Result #{t.Index}: '{t.Result.GetName()}'{propertiesText}, outcome: {t.Result.Outcome}");
                }
            }, testDefinition => testDefinition.GetName(), context, task);

            context.Tracer.TraceTaskDoneMessage(task, "");
            context.Tracer.TraceTaskDoneMessage(task, "  Considered scenarios with the result format specific matching rules:");

            // ConsideredLocalTestCases includes unmatched cases, since the match task adds each
            // case before checking for a result.
            TraceMax3(context.PublishTestResultContext.ConsideredLocalTestCases, matchedResult =>
            {
                // A missing IdLink prints an empty id after "#".
                context.Tracer.TraceTaskDoneMessage(task, $"    - #{matchedResult.LocalTestCase.IdLink?.Id}: {matchedResult.LocalTestCase.Name} (in {matchedResult.SourceDocument.SourceReference.ProjectRelativePath})");
                context.Tracer.TraceTaskDoneMessage(task, $"      Matching rules: {matchedResult.MatchingRules}");
            }, matchedResult => matchedResult.LocalTestCase.Name, context, task);
        }
    }
}
