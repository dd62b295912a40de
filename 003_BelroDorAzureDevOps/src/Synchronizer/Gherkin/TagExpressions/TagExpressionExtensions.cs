/*
 * Evaluates an optional tag filter against tag names or Gherkin Tag objects; a null expression
 * means no filter and returns the caller's default.
 */
#nullable enable

using System.Collections.Generic;
using Gherkin.Ast;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions
{
    public static class TagExpressionExtensions
    {
        public static bool EvaluateWithDefault(this ITagExpression? tagExpression, IEnumerable<string> tags, bool defaultValue)
        {
            if (tagExpression == null)
                return defaultValue;
            return tagExpression.Evaluate(tags);
        }   
        
        public static bool EvaluateWithDefault(this ITagExpression? tagExpression, IEnumerable<Tag> tags, bool defaultValue)
        {
            if (tagExpression == null)
                return defaultValue;
            // Tag objects are reduced to their Name before evaluation.
            return tagExpression.Evaluate(tags.Select(t => t.Name));
        }
    }
}
