namespace BelroDor.Expressions;

/// <summary>
/// An expression on a single tag name (without the leading @), such as a list of ignored tags.
/// </summary>
public interface ITagNameExpression : ILogicalExpression<string>
{
}
