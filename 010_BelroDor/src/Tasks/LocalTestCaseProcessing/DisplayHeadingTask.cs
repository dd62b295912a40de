/*
 * Writes a fixed heading line to the tracer at a chosen indent and always completes; a null
 * heading is traced as an empty string.
 */
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tracing;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    [BelroDorTask(Priority.DisplayHeading)]
    public class DisplayHeadingTask : BelroDorTaskBase
    {
        private string _heading;
        private int _indent;

        public DisplayHeadingTask(string _heading, int _indent = 0)
        {
            this._heading = _heading;
            this._indent = _indent;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.AsBelroDorTracer().TraceTaskMessage(this, _heading ?? "", indent: _indent);
            return TaskResult.Completed;
        }
    }
}
