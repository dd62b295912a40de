/*
 * Captured value and its index, recorded while an expression is evaluated.
 */
namespace BelroDor.Expressions;

public interface IExpressionEvaluationCapture
{
    string Value { get; }
    int Index { get; }
}
