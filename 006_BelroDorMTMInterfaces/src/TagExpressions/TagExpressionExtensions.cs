/*
 * Lets callers evaluate an optional tag expression: a null expression returns the caller's default
 * instead of throwing.
 */
namespace BelroDor.MTM.Interfaces.TagExpressions
{
    using System.Collections.Generic;
    using System.Linq;
    using Gherkin.Ast;

    public static class TagExpressionExtensions
    {
        public static bool EvaluateWithDefault(this ITagExpression tagExpression, IEnumerable<string> tags, bool defaultValue)
        {
            if (tagExpression == null)
                return defaultValue;
            return tagExpression.Evaluate(tags);
        }

        public static bool EvaluateWithDefault(this ITagExpression tagExpression, IEnumerable<Tag> tags, bool defaultValue)
        {
            if (tagExpression == null)
                return defaultValue;
            // Gherkin Tag objects are matched by their Name alone.
            return tagExpression.Evaluate(tags.Select(t => t.Name));
        }
    }
}
