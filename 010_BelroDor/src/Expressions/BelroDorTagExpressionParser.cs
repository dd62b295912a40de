/*
 * Turns tag filter strings into ITagExpression trees by handing them to TagExpressionParser. Its
 * LogicalExpressionException is rethrown as a BelroDorException that quotes the text that failed.
 * Array input is joined into one expression with " or " before parsing, and the null-returning
 * variants let callers tell "no filter" apart from a constant.
 */
using System;
using System.Linq;
using BelroDor.Utils;

namespace BelroDor.Expressions
{
    public class BelroDorTagExpressionParser
    {
        public static ITagExpression ParseExpressions(string[]? tagExpressions, bool defaultValue)
        {
            // With no entries the constant True or False is used, so defaultValue decides whether
            // an absent filter matches everything or nothing.
            return ParseExpressionsOrNull(tagExpressions) ?? (defaultValue ? (ITagExpression)new TagExpressionParser.True() : (ITagExpression)new TagExpressionParser.False());
        }

        public static ITagExpression? ParseExpressionsOrNull(string[]? tagExpressions)
        {
            if (tagExpressions == null || tagExpressions.Length == 0)
                return null;

            // Entries are joined as text, not parenthesized, so an entry such as "a and b"
            // combines with the joining "or" by the parser's own precedence.
            return ParseExpression(String.Join(" or ", tagExpressions));
        }

        public static ITagExpression? ParseExpressionOrNull(string? tagExpression)
        {
            if (String.IsNullOrWhiteSpace(tagExpression))
                return null;

            return ParseExpression(tagExpression!);
        }

        public static ITagExpression ParseExpression(string tagExpression)
        {
            try
            {
                return new TagExpressionParser().Parse(tagExpression);
            }
            catch (LogicalExpressionException ex)
            {
                throw new BelroDorException($"Error parsing tag expression '{tagExpression}': {ex.Message}");
            }
        }
    }

    public static class TagExpressionExtensions
    {
        public static ITagExpression Negate(this ITagExpression tagExpression)
        {
            if (tagExpression == null) throw new ArgumentNullException(nameof(tagExpression));

            return new TagExpressionParser.Not(tagExpression);
        }
    }
}
