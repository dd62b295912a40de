/*
 * Analyzes a local requirement against a given test case id and hands the discovered links to the
 * push synchronizer. Perform traces a start message, runs the analysis and then registers the
 * links, in that order. On a BelroDorException it traces the error and records it with the summary
 * aggregator as a local test case processing failure. It then returns FailedAndContinue, so this
 * one failure does not stop the other tasks. Any other exception type is not caught here and
 * leaves Perform unchanged.
 */
using BelroDor.Analyzing;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using TestCaseIdentifier = BelroDor.Synchronization.TestCaseIdentifier;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    [BelroDorTask(Priority.AnalyzeLocalRequirement)]
    public class AnalyzeLocalRequirementTask : BelroDorTaskBase
    {
        private TestCaseSyncContext _testCaseSyncContext;
        private TestCaseIdentifier _testCaseId;
        private string _tagPrefix;
        private PushSynchronizer _synchronizer;

        public AnalyzeLocalRequirementTask(TestCaseSyncContext _testCaseSyncContext, TestCaseIdentifier _testCaseId, string _tagPrefix, PushSynchronizer _synchronizer)
        {
            this._testCaseSyncContext = _testCaseSyncContext;
            this._testCaseId = _testCaseId;
            this._tagPrefix = _tagPrefix;
            this._synchronizer = _synchronizer;
        }

        /// <summary>
        /// Shortcut to the local test case held by the shared sync context; the trace and ToString
        /// texts read its Name.
        /// </summary>
        protected ILocalTestCase LocalTestCase => _testCaseSyncContext.LocalTestCase;


        public override TaskResult Perform(SynchronizationContext context)
        {
            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"{_testCaseSyncContext.TargetTerm.Capital}: {LocalTestCase.Name} => #{_testCaseId}");
                // The analysis fills localLinks as an out value, so it must run before
                // RegisterLinks, which consumes that array for the same context and id.
                _synchronizer.AnalyzeLocalTestCase(_testCaseSyncContext, _testCaseId, out LinkData[] localLinks, firstSync: true);
                _synchronizer.RegisterLinks(_testCaseSyncContext, localLinks, _testCaseId);
                context.Tracer.TraceTaskDoneMessage(this, $"Analyzed. Queued for deferred processing.");

                return TaskResult.Completed;
            }
            catch (BelroDorException ex)
            {
                context.Tracer.TraceTaskDoneWithError(this, $"Analyzing {_testCaseSyncContext.TargetTerm} {LocalTestCase.Name} (#{_testCaseId}) failed.", ex);
                // The error id comes from the exception itself, so the summary entry can be
                // correlated with the traced error.
                context.SummaryAggregator.RegisterLocalTestCaseProcessingFailure(new TraceErrorItem(ex.Message, ex, ExceptionExtensions.GetErrorId(ex)));
                return TaskResult.FailedAndContinue;
            }
        }

        public override string ToString()
        {
            // Lists the task type, test case name, target term, id and tag prefix, with the name
            // and prefix in single quotes.
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseSyncContext.TargetTerm}, {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
