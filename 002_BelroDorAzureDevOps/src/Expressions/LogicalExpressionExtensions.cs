/*
 * Evaluates optional expressions, returning the given default when the expression is null instead
 * of calling it; the tag overload first reduces tags to their names.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using BelroDor.AzureDevOps.Parsing;

namespace BelroDor.AzureDevOps.Expressions
{
    public static class LogicalExpressionExtensions
    {
        [Pure]
        public static bool EvaluateWithDefault(this ITagExpression tagExpression, IEnumerable<ILocalTestCaseTag> tags, bool defaultValue)
        {
            // When there is no expression, tags is never touched, so a null tag list only matters
            // once an expression exists.
            return tagExpression == null ? defaultValue : 
                tagExpression.Evaluate(tags.Select(t => t.Name));
        }

        [Pure]
        public static bool EvaluateWithDefault<TInput>(this ILogicalExpression<TInput> tagExpression, TInput input, bool defaultValue)
        {
            return tagExpression == null ? defaultValue : tagExpression.Evaluate(input);
        }
    }
}
