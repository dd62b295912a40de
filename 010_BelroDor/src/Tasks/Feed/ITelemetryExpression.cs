using BelroDor.Expressions;

namespace BelroDor.Tasks.Feed;

/// <summary>
/// A condition of a feed item on the telemetry properties of the run.
/// </summary>
public interface ITelemetryExpression : ILogicalExpression<TelemetryExpressionInput>
{
}
