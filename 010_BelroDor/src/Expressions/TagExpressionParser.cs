/*
 * Builds tag-matching expression trees for a generic logical-expression parser. Each operand token
 * becomes a prefix regex when it ends in '*', and an exact tag literal otherwise. Not, And, Or and
 * True wrap shared base logic over a sequence of tag names. Evaluating a literal reports the first
 * matching tag, plus any regex capture groups with their positions, to an optional evaluation
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.Expressions
{
    public class TagExpressionParser : LogicalExpressionParser<ITagExpression, IEnumerable<string>>
    {
        internal class TagLiteral : ITagExpression
        {
            private readonly string _tagName;

            public TagLiteral(string tagName)
            {
                // Leading '@' characters are stripped, so the tokens "@smoke" and "smoke" both
                // match the tag "smoke". Tag names passed to Evaluate are compared as given.
                _tagName = tagName.TrimStart('@');
            }

            public bool Evaluate(IEnumerable<string> tagNames, IExpressionEvaluationContext evaluationContext)
            {
                // string.Equals is ordinal and case-sensitive. Only the first equal tag is
                // registered.
                var matchingTag = tagNames.FirstOrDefault(tn => tn.Equals(_tagName));
                if (matchingTag == null)
                    return false;

                evaluationContext?.RegisterLiteralMatch(matchingTag, this);

                return true;
            }

            public override string ToString()
            {
                // A backslash before a parenthesis is doubled, so the stored name "a\(b" prints as
                // "a\\(b".
                return _tagName.Replace(@"\(", @"\\(" ).Replace(@"\)", @"\\)" );
            }
        }

        internal class RegexTagLiteral : ITagExpression
        {
            private readonly Regex _tagNameRe;
            private readonly Token _token;

            public RegexTagLiteral(Regex tagNameRe, Token token)
            {
                _tagNameRe = tagNameRe ?? throw new ArgumentNullException(nameof(tagNameRe));
                _token = token;
            }

            public bool Evaluate(IEnumerable<string> tagNames, IExpressionEvaluationContext evaluationContext)
            {
                // Select is lazy, so the regex runs only until FirstOrDefault finds the first
                // successful match.
                var matches = tagNames.Select(v => _tagNameRe.Match(v));
                var i = matches.FirstOrDefault(m => m.Success);
                if (i == null)
                    return false;

                evaluationContext?.RegisterLiteralMatch(i.Value, this);
                // Group 0 is the whole match and is skipped, and only groups that took part in the
                // match are registered. Each capture's position is the token's index plus the
                // group's index within the matched tag. For token "@ui*" and tag "ui-login", group
                // 1 captures "-login" at group index 2.
                foreach (var captureGroup in i.Groups.OfType<Group>().Skip(1).Where(g => g.Success))
                {
                    evaluationContext?.RegisterCapture(captureGroup.Value, _token.Index + captureGroup.Index);
                }

                return true;
            }

            public override string ToString()
            {
                return string.Format("/{0}/", _tagNameRe);
            }

            internal static ITagExpression ParseTailWildcard(Token token)
            {
                string literal = token.Value.TrimStart('@');
                // A null return tells CreateOperand to fall back to an exact TagLiteral.
                if (!IsTailWildcard(literal))
                    return null;

                return new RegexTagLiteral(ParseTailWildcardToRegex(literal), token);
            }

            private static bool IsTailWildcard(string literal) => literal.EndsWith("*");

            private static Regex ParseTailWildcardToRegex(string literal)
            {
                // Only the final '*' is removed, and the rest is escaped literally. So "ab*c*"
                // becomes ^ab\*c(.*)$, which matches tags starting with "ab*c".
                string escapedLiteral = Regex.Escape(literal.Substring(0, literal.Length - 1));
                return new Regex("^" + escapedLiteral + "(.*)$");
            }
        }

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

        internal class And : LogicalExpressions.And<IEnumerable<string>>, ITagExpression
        {
            public And(ILogicalExpression<IEnumerable<string>> left, ILogicalExpression<IEnumerable<string>> right) : base(left, right)
            {
            }
        }

        protected override ITagExpression CreateOperand(Token token)
        {
            // The wildcard form is tried first, and any token not ending in '*' becomes an exact
            // literal.
            return RegexTagLiteral.ParseTailWildcard(token) ?? new TagLiteral(token.Value);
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
    }
}
