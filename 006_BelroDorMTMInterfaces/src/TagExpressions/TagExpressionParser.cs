/*
 * Turns a tag expression string into an ITagExpression by recursive descent over tokens, with one
 * method per precedence level; ParseNot also handles parentheses and single tags. Each level wraps
 * its operands in an Expression that closes over the evaluators below it, so the result is a tree
 * of delegates evaluated against a collection of tags. The token list and position are instance
 * state, reset by each Parse call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.MTM.Interfaces.TagExpressions
{
    /// <summary>
    /// Parses a tag expression such as "@a and not (@b or @c)": "or" binds weakest, then "and",
    /// then "not". An empty expression matches every tag set.
    /// </summary>
    public class TagExpressionParser
    {
        private static readonly Regex tokenRe = new Regex(@"\(|\)|[^\s()]+");
        private List<string> tokens;
        private int position;

        public virtual ITagExpression Parse(string infix)
        {
            tokens = tokenRe.Matches(infix ?? "").Cast<Match>().Select(m => m.Value).ToList();
            position = 0;
            if (tokens.Count == 0)
                return new Expression(tags => true);

            var result = ParseOr();
            // Leftover tokens mean input continued after a complete expression, e.g. "@a @b" stops
            // after @a and reports '@b'.
            if (position < tokens.Count)
                throw new TagExpressionException(string.Format("Syntax error. Unexpected '{0}'", tokens[position]));
            return result;
        }

        private ITagExpression ParseOr()
        {
            var left = ParseAnd();
            while (Accept("or"))
            {
                // Copying into fresh locals on each loop makes the lambda capture this step's
                // operands; capturing left itself would see its later reassignment and make the
                // expression evaluate itself recursively.
                ITagExpression l = left, right = ParseAnd();
                left = new Expression(tags => l.Evaluate(tags) || right.Evaluate(tags));
            }
            return left;
        }

        private ITagExpression ParseAnd()
        {
            var left = ParseNot();
            while (Accept("and"))
            {
                ITagExpression l = left, right = ParseNot();
                left = new Expression(tags => l.Evaluate(tags) && right.Evaluate(tags));
            }
            return left;
        }

        private ITagExpression ParseNot()
        {
            if (Accept("not"))
            {
                // Recursing into ParseNot lets negations stack, so "not not @a" evaluates like
                // "@a".
                var operand = ParseNot();
                return new Expression(tags => !operand.Evaluate(tags));
            }
            if (Accept("("))
            {
                var inner = ParseOr();
                if (!Accept(")"))
                    throw new TagExpressionException("Syntax error. Unmatched (");
                return inner;
            }
            // A missing tag, a stray ')' or an operator word where a tag belongs is an error;
            // operator words are matched case-sensitively, so "AND" counts as a tag.
            if (position >= tokens.Count || tokens[position] == ")" || IsOperator(tokens[position]))
                throw new TagExpressionException("Syntax error. Expected a tag");

            // Tags are compared by name with or without the leading '@'.
            var tag = tokens[position++].TrimStart('@');
            return new Expression(tags => tags.Any(t => t.TrimStart('@') == tag));
        }

        private bool Accept(string token)
        {
            if (position < tokens.Count && tokens[position] == token)
            {
                position++;
                return true;
            }
            return false;
        }

        private static bool IsOperator(string token) => token == "or" || token == "and" || token == "not";

        private class Expression : ITagExpression
        {
            private readonly System.Func<IEnumerable<string>, bool> evaluate;

            public Expression(System.Func<IEnumerable<string>, bool> evaluate)
            {
                this.evaluate = evaluate;
            }

            public bool Evaluate(IEnumerable<string> variables) => evaluate(variables);
        }
    }
}
