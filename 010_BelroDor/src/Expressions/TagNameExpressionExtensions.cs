/*
 * Extension helpers for combining tag expressions, building the parser's Not and Or nodes
 * directly.
 */
#nullable disable
namespace BelroDor.Expressions
{
    public static class TagNameExpressionExtensions
    {
        public static ITagNameExpression Negate(this ITagNameExpression tagExpression)
        {
            if (tagExpression == null)
                throw new ArgumentNullException(nameof(tagExpression));
            // A null expression is rejected here instead of producing a Not node that would fail
            // later at evaluation.
            return (ITagNameExpression)new TagNameExpressionParser.Not((ILogicalExpression<string>)tagExpression);
        }

        public static ITagNameExpression Or(
          this ITagNameExpression tagExpressionA,
          ITagNameExpression tagExpressionB,
          bool ignoreNulls = false)
        {
            // With ignoreNulls false both operands are required. With it true, a null side is
            // dropped: Or(a, null) returns a, Or(null, b) returns b, and Or(null, null) returns
            // null.
            if (!ignoreNulls && tagExpressionA == null)
                throw new ArgumentNullException(nameof(tagExpressionA));
            if (!ignoreNulls && tagExpressionB == null)
                throw new ArgumentNullException(nameof(tagExpressionB));
            if (tagExpressionA == null)
                return tagExpressionB;
            return tagExpressionB == null ? tagExpressionA : (ITagNameExpression)new TagNameExpressionParser.Or((ILogicalExpression<string>)tagExpressionA, (ILogicalExpression<string>)tagExpressionB);
        }
    }
}
