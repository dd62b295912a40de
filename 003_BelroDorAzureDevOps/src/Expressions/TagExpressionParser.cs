/*
 * Parses tag filters whose operands are either exact tag tests or, when they end in "*", prefix
 * tests built as regular expressions. The shared grammar combines these operands with and, or, not
 * and parentheses. Expressions are evaluated against a sequence of tag names. A leading "@" is
 * dropped from operands, so "@smoke" and "smoke" are the same operand.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Expressions
{
    public class TagExpressionParser : LogicalExpressionParser<ITagExpression, IEnumerable<string>>
    {
        protected override ITagExpression CreateOperand(string token)
        {

            // The wildcard check runs first. A null result means the token has no trailing "*", so
            // an exact literal is built instead.
            return RegexTagLiteral.ParseTailWildcard(token) ?? new TagLiteral(token);
        }

        protected override ITagExpression CreateTrue()
        {
            return new True();
        }

        protected override ITagExpression CreateNot(ITagExpression expression)
        {
            return new Not(expression);
        }

        protected override ITagExpression CreateOr(ITagExpression left, ITagExpression right)
        {
            return new Or(left, right);
        }

        protected override ITagExpression CreateAnd(ITagExpression left, ITagExpression right)
        {
            return new And(left, right);
        }

        internal class TagLiteral : ITagExpression
        {
            private readonly string _tagName;

            public TagLiteral(string tagName)
            {
                // Comparison uses the name without "@" and exact, case-sensitive string equality.
                // A listed tag "@smoke" therefore does not match; only "smoke" does.
                _tagName = tagName.TrimStart('@');
            }

            public bool Evaluate(IEnumerable<string> tagNames)
            {
                return tagNames.Contains(_tagName);
            }

            public override string ToString()
            {
                // The printed form turns each \( and \) into \\( and \\); the stored name is
                // unchanged.
                return _tagName.Replace(@"\(", @"\\(").Replace(@"\)", @"\\)");
            }
        }

        internal class RegexTagLiteral : ITagExpression
        {
            private readonly Regex _tagNameRe;

            public RegexTagLiteral(Regex tagNameRe)
            {
                _tagNameRe = tagNameRe ?? throw new System.ArgumentNullException("tagNameRe");
            }

            public bool Evaluate(IEnumerable<string> tagNames)
            {
                // Returns true when any tag matches. An empty tag list never matches, even for a
                // bare "*".
                return tagNames.Any(v => _tagNameRe.IsMatch(v));
            }

            public override string ToString()
            {
                return $"/{_tagNameRe}/";
            }

            /// <summary>
            /// Only a "*" at the very end counts as a wildcard; "*ui" and "u*i" become exact
            /// literals.
            /// </summary>
            public static ITagExpression ParseTailWildcard(string tagLiteral)
            {
                tagLiteral = tagLiteral.TrimStart('@');
                if (!IsTailWildcard(tagLiteral))
                {
                    return null;
                }

                return new RegexTagLiteral(ParseTailWildcardToRegex(tagLiteral));
            }

            private static bool IsTailWildcard(string literal)
            {
                return literal.EndsWith("*");
            }

            private static Regex ParseTailWildcardToRegex(string literal)
            {
                // The text before the "*" is regex-escaped, so characters like "." match
                // literally. Example: "ui.*" gives ^ui\..*$, which matches "ui.login" but not
                // "uiXlogin". No options are passed, so matching is case-sensitive.
                string escapedWithoutTrailingWildcard = Regex.Escape(literal.Substring(0, literal.Length - 1));
                return new Regex("^" + escapedWithoutTrailingWildcard + ".*$");
            }
        }

        /// <summary>
        /// The nested node classes only add the ITagExpression type to the generic nodes, so
        /// factories and callers keep that type.
        /// </summary>
        internal class True : LogicalExpressions.True<IEnumerable<string>>, ITagExpression
        {
        }

        internal class False : LogicalExpressions.False<IEnumerable<string>>, ITagExpression
        {
        }

        internal class Not : LogicalExpressions.Not<IEnumerable<string>>, ITagExpression
        {
            public Not(ILogicalExpression<IEnumerable<string>> expr) : base(expr)
            {
            }
        }

        private class Or : LogicalExpressions.Or<IEnumerable<string>>, ITagExpression
        {
            public Or(ILogicalExpression<IEnumerable<string>> left, ILogicalExpression<IEnumerable<string>> right) : base(left, right)
            {
            }
        }

        private class And : LogicalExpressions.And<IEnumerable<string>>, ITagExpression
        {
            public And(ILogicalExpression<IEnumerable<string>> left, ILogicalExpression<IEnumerable<string>> right) : base(left, right)
            {
            }
        }

    }
}
