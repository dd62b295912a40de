using BelroDor.Projects;

namespace BelroDor.Expressions;

/// <summary>
/// An expression on a source file (such as a path glob). The file is fully known, so the partial
/// result is always true or false.
/// </summary>
public interface ISourceFileExpression : ILogicalExpression<ISourceFile>
{
    PartialBoolean ILogicalExpression<ISourceFile>.EvaluatePartial(ISourceFile input, IExpressionEvaluationContext evaluationContext) =>
        Evaluate(input, evaluationContext).ToPartialBoolean();
}
