/*
 * Turns tag-filter strings into ITagExpression trees by handing them to TagExpressionParser. It
 * offers helpers for a single string, for an array combined with OR, and for a constant fallback
 * when nothing is given. Parser errors are rethrown as BelroDorException with the offending text,
 * and an extension method wraps any expression in a negation.
 */
using System;
using System.Linq;

namespace BelroDor.AzureDevOps.Expressions
{
    public class BelroDorTagExpressionParser
    {
        public static ITagExpression ParseExpressions(string[] tagExpressions, bool defaultValue)
        {
            var result = ParseExpressionsOrNull(tagExpressions);
            if (result == null)
            {
                // A null or empty array yields a constant node, so the caller decides whether "no
                // filter" matches everything or nothing.
                return defaultValue ? new TagExpressionParser.True() : new TagExpressionParser.False();
            }
            return result;
        }
        public static ITagExpression ParseExpressionsOrNull(string[] tagExpressions)
        {
            if (tagExpressions == null || tagExpressions.Length == 0)
            {
                return null;
            }

            // join with OR expression
            var combinedExpression = string.Join(" or ", tagExpressions);

            return ParseExpression(combinedExpression);
        }

        public static ITagExpression ParseExpressionOrNull(string tagExpression)
        {
            if (string.IsNullOrWhiteSpace(tagExpression))
            {
                return null;
            }

            return ParseExpression(tagExpression);
        }

        public static ITagExpression ParseExpression(string tagExpression)
        {
            try
            {
                return new TagExpressionParser().Parse(tagExpression);
            }
            catch (LogicalExpressionException ex)
            {
                // Only the message of the parser exception is kept; the inner exception is not
                // attached.
                throw new Utils.BelroDorException("Error parsing tag expression '" + tagExpression + "': " + ex.Message);
            }
        }
    }

    public static class TagExpressionExtensions
    {
        public static ITagExpression Negate(this ITagExpression tagExpression)
        {
            if (tagExpression is null)
            {
                throw new ArgumentNullException(nameof(tagExpression));
            }
            return new TagExpressionParser.Not(tagExpression);
        }
    }
}
