/*
 * Parses tag expression text into an ITagExpression and reports syntax errors as
 * BelroDorException, with the offending text and the parser's message.
 */
#nullable enable
using BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public class BelroDorTagExpressionParser
    {
        public static ITagExpression? ParseExpressionOrNull(string? tagExpression)
        {
            // Null, empty or whitespace-only text means there is no expression, so callers get
            // null instead of a parse error.
            if (string.IsNullOrWhiteSpace(tagExpression))
                return null;

            return ParseExpression(tagExpression!);
        }

        public static ITagExpression ParseExpression(string tagExpression)
        {
            try
            {
                return new TagExpressionParser().Parse(tagExpression);
            }
            catch (TagExpressionException ex)
            {
                throw new Utils.BelroDorException($"Error parsing tag expression '{tagExpression}': {ex.Message}");
            }
        }
    }
}
