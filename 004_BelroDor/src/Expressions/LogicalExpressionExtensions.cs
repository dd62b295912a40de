/*
 * Lets tag expressions evaluate against local test case tags by projecting each tag to its name.
 * The default variants return a caller-supplied value when the expression itself is null instead
 * of evaluating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelroDor.Parsing;

namespace BelroDor.Expressions
{
    public static class LogicalExpressionExtensions 
    {
        public static bool Evaluate(this ITagExpression tagExpression, IEnumerable<ILocalTestCaseTag> tags, IExpressionEvaluationContext evaluationContext = null)
        {
            // Unlike EvaluateWithDefault, a null expression here is treated as a caller error.
            if (tagExpression == null)
                throw new ArgumentNullException(nameof(tagExpression));

            return tagExpression.Evaluate(tags.Select(t => t.Name), evaluationContext);
        }

        public static bool EvaluateWithDefault(this ITagExpression tagExpression, IEnumerable<ILocalTestCaseTag> tags, bool defaultValue, IExpressionEvaluationContext evaluationContext = null)
        {
            return tagExpression != null
                ? tagExpression.Evaluate(tags.Select(t => t.Name), evaluationContext)
                : defaultValue;
        }

        /// <summary>
        /// Generic form for any input type, with the same rule that a null expression yields
        /// defaultValue.
        /// </summary>
        public static bool EvaluateWithDefault<TInput>(this ILogicalExpression<TInput> tagExpression, TInput input, bool defaultValue, IExpressionEvaluationContext evaluationContext = null)
        {
            return tagExpression != null
                ? tagExpression.Evaluate(input, evaluationContext)
                : defaultValue;
        }
    }
}
