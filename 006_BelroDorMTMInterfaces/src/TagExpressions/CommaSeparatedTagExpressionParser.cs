/*
 * Turns comma-separated tag lists into tag expressions by rewriting commas as "or" before the base
 * TagExpressionParser runs, and wraps parse failures in BelroDorException.
 */
namespace BelroDor.MTM.Interfaces.TagExpressions
{
    public class CommaSeparatedTagExpressionParser : TagExpressionParser
    {
        public override ITagExpression Parse(string commaSeparated)
        {
            // Commas and spaces at both ends go first, so "@a,@b," becomes "@a or @b" with no
            // dangling "or".
            string tagExpression = commaSeparated.Trim(',', ' ').Replace(",", " or ");
            return base.Parse(tagExpression);
        }

        public static ITagExpression ParseExpression(string commaSeparated)
        {
            try
            {
                return new CommaSeparatedTagExpressionParser().Parse(commaSeparated);
            }
            catch (TagExpressionException tteex)
            {
                // Parse errors are rethrown as BelroDorException quoting the raw input; the inner
                // exception is not kept.
                throw new BelroDorException(string.Format("Error parsing tag expression '{0}': {1}", commaSeparated, tteex.Message));
            }
        }
    }
}
