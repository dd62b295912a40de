using System.Collections.Generic;

namespace BelroDor.Expressions;

/// <summary>
/// A tag expression (such as <c>@smoke and not @wip</c>) evaluated on tag names without the
/// leading @. Tags are fully known, so the partial result is always true or false.
/// </summary>
public interface ITagExpression : ILogicalExpression<IEnumerable<string>>, ILogicalExpressionNode
{
    PartialBoolean ILogicalExpression<IEnumerable<string>>.EvaluatePartial(IEnumerable<string> input, IExpressionEvaluationContext evaluationContext) =>
        Evaluate(input, evaluationContext).ToPartialBoolean();
}
