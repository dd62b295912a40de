/*
 * Writes a single heading line to the trace at the stored indent and always completes. A null text
 * is printed as an empty string rather than causing a failure.
 */
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;
using BelroDor.Utils;
using BelroDor.Utils.Async;

namespace BelroDor.Tasks.LocalArtifactProcessing
{
    [BelroDorTask(2)]
    public class DisplayHeadingTask : BelroDorTaskBase
    {
        private readonly string _text;
        private readonly int _indent;

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.AsBelroDorTracer().TraceTaskMessage(this, _text ?? "", TraceHighlight.Text, _indent);
            return TaskResult.Completed;
        }
    }
}
