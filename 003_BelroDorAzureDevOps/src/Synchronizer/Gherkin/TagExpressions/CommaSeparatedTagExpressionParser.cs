/*
 * Parses a comma-separated tag list as an or-expression and turns parser errors into
 * BelroDorException.
 */
using System;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin.TagExpressions
{
    public class CommaSeparatedTagExpressionParser : TagExpressionParser
    {
        public override ITagExpression Parse(string commaSeparated)
        {
            // Outer commas and spaces are trimmed and each comma becomes " or ", so ",@a,@b " is
            // parsed as "@a or @b".
            string tagExpressionString = commaSeparated.Trim(',', ' ').Replace(",", " or ");
            return base.Parse(tagExpressionString);
        }

        public new static ITagExpression ParseExpression(string commaSeparated)
        {
            try
            {
                return new CommaSeparatedTagExpressionParser().Parse(commaSeparated);
            }
            catch (TagExpressionException ex)
            {
                throw new Utils.BelroDorException($"Error parsing tag expression '{commaSeparated}': {ex.Message}");
            }
        }
    }
}
