namespace BelroDor.Expressions;

/// <summary>
/// A node of a parsed logical expression (tag, source file or test case expression).
/// </summary>
public interface ILogicalExpressionNode
{
}
