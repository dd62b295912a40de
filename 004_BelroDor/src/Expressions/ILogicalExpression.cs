/*
 * Expression evaluated to a bool or to a PartialBoolean; the context is optional and null by
 * default.
 */
namespace BelroDor.Expressions;

public interface ILogicalExpression<in TInput> : ILogicalExpressionNode
{
    bool Evaluate(TInput input, IExpressionEvaluationContext evaluationContext = null);
    PartialBoolean EvaluatePartial(TInput input, IExpressionEvaluationContext evaluationContext = null);
}
