/*
 * Turns tag expression text into a tree of the nested node classes, whose Evaluate methods test a
 * single tag name. The base parser tokenizes and calls the Create overrides; each leaf becomes
 * either a wildcard regex literal or an exact literal. The static helpers parse several
 * expressions and join the non-blank ones with Or, and every parse error surfaces as one
 * BelroDorException code.
 */
#nullable disable
using System.Text.RegularExpressions;

namespace BelroDor.Expressions
{
    /// <summary>
    /// Parser for parsing tag name expression similarly to SpecFlow
    /// </summary>
    public class TagNameExpressionParser : LogicalExpressionParser<ITagNameExpression, string>
    {
        public TagNameExpressionParser()
          : base(false)
        {
        }

        protected override ITagNameExpression CreatePredicate(
          LogicalExpressionParser<ITagNameExpression, string>.Token token)
        {
            // Wildcards are tried first; only text without a wildcard becomes an exact literal.
            ITagNameExpression tagNameExpression = RegexTagLiteral.ParseWildcard(token);
            return tagNameExpression != null ? tagNameExpression : (ITagNameExpression)new TagLiteral(token.Value);
        }

        protected override ITagNameExpression CreateTrue() => (ITagNameExpression)new True();

        protected override ITagNameExpression CreateNot(ITagNameExpression expression) => (ITagNameExpression)new Not((ILogicalExpression<string>)expression);

        protected override ITagNameExpression CreateOr(
          ITagNameExpression left,
          ITagNameExpression right)
        {
            return (ITagNameExpression)new Or((ILogicalExpression<string>)left, (ILogicalExpression<string>)right);
        }

        protected override ITagNameExpression CreateAnd(
          ITagNameExpression left,
          ITagNameExpression right)
        {
            return (ITagNameExpression)new And((ILogicalExpression<string>)left, (ILogicalExpression<string>)right);
        }

        public static ITagNameExpression ParseExpressions(
          string[] tagExpressions,
          bool defaultValue)
        {
            // When no usable expression is given, defaultValue picks a constant: true matches
            // every tag, false matches none.
            return TagNameExpressionParser.ParseExpressionsOrNull(tagExpressions) ?? (defaultValue ? (ITagNameExpression)new True() : (ITagNameExpression)new False());
        }

        public static ITagNameExpression ParseExpressionOrNull(string expression)
        {
            // Null, empty or whitespace-only text gives null instead of a parse error.
            return !string.IsNullOrWhiteSpace(expression) ? TagNameExpressionParser.ParseExpression(expression) : (ITagNameExpression)null;
        }

        public static ITagNameExpression ParseExpressionsOrNull(string[] expressions)
        {
            if (expressions == null || expressions.Length == 0)
                return (ITagNameExpression)null;
            ITagNameExpression tagNameExpressionA = (ITagNameExpression)null;
            // Blank entries are skipped and the rest are folded left with Or, so ["@x", " ", "@y",
            // "@z"] becomes Or(Or(x, y), z). If every entry is blank the result is null.
            foreach (string expression in expressions)
            {
                ITagNameExpression tagNameExpressionB = TagNameExpressionParser.ParseExpressionOrNull(expression);
                if (tagNameExpressionB != null)
                    tagNameExpressionA = tagNameExpressionA == null ? tagNameExpressionB : (ITagNameExpression)new TagNameExpressionParser.Or((ILogicalExpression<string>)tagNameExpressionA, (ILogicalExpression<string>)tagNameExpressionB);
            }
            return tagNameExpressionA;
        }

        /// <summary>
        /// Syntax errors are rethrown as BelroDorException carrying the offending expression text,
        /// so callers see one error code for all parse failures.
        /// </summary>
        internal static ITagNameExpression ParseExpression(string expression)
        {
            try
            {
                return new TagNameExpressionParser().Parse(expression);
            }
            catch (LogicalExpressionException ex)
            {
                throw new Utils.BelroDorException(Utils.ErrorCode.InvalidTestCaseExpressionSyntax, "Error parsing source file expression '" + expression + "': " + ex.Message);
            }
        }

        internal class TagLiteral : ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
            private readonly string _tagName;

            public TagLiteral(string tagName) => this._tagName = tagName.TrimStart('@');

            public bool Evaluate(
              string tagName,
              IExpressionEvaluationContext evaluationContext)
            {
                // The comparison is ordinal and case-sensitive, and the incoming name is not
                // trimmed: with the literal "Smoke", "Smoke" matches but "smoke" and "@Smoke" do
                // not.
                if (!tagName.Equals(this._tagName))
                    return false;
                evaluationContext?.RegisterLiteralMatch<TagLiteral>(tagName, this);
                return true;
            }

            public PartialBoolean EvaluatePartial(
              string tagNames,
              IExpressionEvaluationContext evaluationContext = null)
            {
                return this.Evaluate(tagNames, evaluationContext).ToPartialBoolean();
            }

            /// <summary>
            /// A backslash before a parenthesis is doubled on output, so a stored a\(b prints as
            /// a\\(b.
            /// </summary>
            public override string ToString() => this._tagName.Replace("\\(", "\\\\(").Replace("\\)", "\\\\)");
        }

        internal class RegexTagLiteral : ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
            private readonly Regex _tagNameRe;
            private readonly LogicalExpressionParser<ITagNameExpression, string>.Token _token;

            public RegexTagLiteral(Regex tagNameRe, LogicalExpressionParser<ITagNameExpression, string>.Token token)
            {
                this._tagNameRe = tagNameRe ?? throw new ArgumentNullException(nameof(tagNameRe));
                this._token = token;
            }

            public bool Evaluate(
              string tagName,
              IExpressionEvaluationContext evaluationContext)
            {
                Match match = this._tagNameRe.Match(tagName);
                if (!match.Success)
                    return false;
                // The whole matched text is registered as the literal match, then each successful
                // capture group after group 0 is registered with the offset token.Index plus the
                // group's Index in the tag. For example, a token at 5 with a group starting at 2
                // gives offset 7.
                evaluationContext?.RegisterLiteralMatch<RegexTagLiteral>(match.Value, this);
                foreach (Group group in match.Groups.OfType<Group>().Skip<Group>(1).Where<Group>((Func<Group, bool>)(g => g.Success)))
                    evaluationContext?.RegisterCapture(group.Value, this._token.Index + group.Index);
                return true;
            }

            public PartialBoolean EvaluatePartial(
              string tagNames,
              IExpressionEvaluationContext evaluationContext = null)
            {
                return this.Evaluate(tagNames, evaluationContext).ToPartialBoolean();
            }

            public override string ToString() => string.Format("/{0}/", (object)this._tagNameRe);

            internal static ITagNameExpression ParseWildcard(LogicalExpressionParser<ITagNameExpression, string>.Token token)
            {
                string value = token.Value.TrimStart('@');
                // Wildcard detection and regex conversion reuse the helpers of
                // LocalTestCaseExpressionParser.RegexTagLiteral, so both parsers read wildcards
                // the same way. Null tells CreatePredicate to fall back to an exact TagLiteral.
                return !LocalTestCaseExpressionParser.RegexTagLiteral.HasWildcard(value) ? (ITagNameExpression)null : (ITagNameExpression)new RegexTagLiteral(LocalTestCaseExpressionParser.RegexTagLiteral.ParseWildcardToRegex(value), token);
            }
        }

        internal class True : BelroDor.Expressions.LogicalExpressions.True<string>, ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
        }

        internal class False : BelroDor.Expressions.LogicalExpressions.False<string>, ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
        }

        internal class Not : BelroDor.Expressions.LogicalExpressions.Not<string>, ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
            public Not(ILogicalExpression<string> expr)
              : base(expr)
            {
            }
        }

        internal class Or : BelroDor.Expressions.LogicalExpressions.Or<string>, ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
            public Or(ILogicalExpression<string> left, ILogicalExpression<string> right)
              : base(left, right)
            {
            }
        }

        internal class And : BelroDor.Expressions.LogicalExpressions.And<string>, ITagNameExpression, ILogicalExpression<string>, ILogicalExpressionNode
        {
            public And(ILogicalExpression<string> left, ILogicalExpression<string> right)
              : base(left, right)
            {
            }
        }
    }
}
