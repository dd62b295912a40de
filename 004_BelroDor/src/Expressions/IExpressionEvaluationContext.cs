/*
 * Collects captures and literal matches during an evaluation; Reset clears it so the same context
 * can be reused.
 */
using System.Collections.Generic;

namespace BelroDor.Expressions;

public interface IExpressionEvaluationContext
{
    IReadOnlyCollection<IExpressionEvaluationCapture> Captures { get; }
    void RegisterCapture(string value, int index);
    void RegisterLiteralMatch<TExpression>(string literal, TExpression literalExpression);
    void Reset();
}
