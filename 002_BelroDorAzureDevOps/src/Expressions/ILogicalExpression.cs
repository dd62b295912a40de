namespace BelroDor.AzureDevOps.Expressions;

/// <summary>
/// Contravariant input: an expression over a base type accepts derived inputs.
/// </summary>
public interface ILogicalExpression<in TInput>
{
    /// <summary>
    /// Evaluates the expression.
    /// </summary>
    /// <param name="input">Input data.</param>
    /// <returns><c>true</c> if the specified input satisfies the expression; otherwise <c>false</c>.</returns>
    bool Evaluate(TInput input);
}
