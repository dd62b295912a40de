/*
 * Turns a filter string into an expression tree in two passes. Tokenize splits the text into
 * operand and operator tokens, honoring quotes, backslash escapes and whitespace. Parse then runs
 * a shunting-yard pass with a stack of pending operator tokens and a stack of built nodes. Each
 * operator popped from the pending stack runs its handler from _operators, which pops its
 * arguments from the node stack and pushes the combined node. Bare operands stay Operand nodes and
 * comparisons stay Relation nodes until EnsurePredicate turns them into TExpression through the
 * factory methods a subclass supplies. The relation operators exist only when the constructor gets
 * allowRelations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using JetBrains.Annotations;

namespace BelroDor.Expressions
{
    /// <summary>
    /// The only field is the operator table built in the constructor; Tokenize and Parse keep all
    /// their parsing state in locals, so one instance can parse many strings.
    /// </summary>
    public abstract class LogicalExpressionParser<TExpression, TInput>
        where TExpression : ILogicalExpression<TInput>
    {
        internal const string MatchOperator = "~";
        internal const string EqualsOperator = "=";
        internal const string NotEqualsOperator = "!=";
        internal const string GreaterThanOrEquals = ">=";
        internal const string LessThanOrEquals = "<=";
        internal const string GreaterThan = ">";
        internal const string LessThan = "<";
        /// <summary>
        /// Boundary between the two operator groups: entries below it (parentheses, or, ;, and,
        /// not) count as predicate operators, entries at or above it as relations; predicate
        /// operators top out at 2 and relations use 4, so only 3 or 4 keep that split.
        /// </summary>
        private const int RELATION_PRECEDENCE = 3;
        /// <summary>
        /// Only an operand starting with this character may stand on the left of a relation
        /// operator, and a single-character relation operator is split off a word only when the
        /// word starts with it.
        /// </summary>
        public const char FIELD_REF_PREFIX = '$';
        /// <summary>
        /// Maps operator text to precedence (higher binds tighter), associativity, arity and the
        /// handler that reduces the node stack when the operator is popped; a null handler marks
        /// the parentheses, which Parse handles itself.
        /// </summary>
        private readonly Dictionary<string, (int precedence, AssociativityTypes associativity, int numberOfArguments, Action<Stack<ILogicalExpressionNode>> handler)> _operators;
        private const char ESCAPING_CHAR = '\\';
        /// <summary>
        /// A backslash before any other character, or as the last character of the input, stays a
        /// literal backslash in the token.
        /// </summary>
        private static readonly char[] ESCAPED_CHARS = {ESCAPING_CHAR, '\'', '"', '(', ')', ';', ' '};

        [PublicAPI]
        [DebuggerDisplay("#{Index}:{Value}")]
        public class Token
        {
            /// <summary>
            /// Position of the earliest character added to an operand (for an escape, the escaped
            /// character, not the backslash), or of the last character of an operator, so '&gt;='
            /// at position 0 gets 1.
            /// </summary>
            public int Index { get; }
            public string Value { get; }

            public Token(int index, string value)
            {
                Index = index;
                Value = value;
            }
        }

        /// <summary>
        /// Leaf for a raw token; the operator that consumes it decides whether it becomes a
        /// predicate, a field name or a relation value.
        /// </summary>
        internal class Operand : ILogicalExpressionNode
        {
            public Token Token { get; }

            public Operand(Token token)
            {
                Token = token;
            }

            public override string ToString() => Token.Value ?? "";
        }

        /// <summary>
        /// Holds a comparison such as field '$x', operator '&gt;=', value '5' until EnsurePredicate
        /// passes its parts to CreateRelationPredicate.
        /// </summary>
        internal class Relation : ILogicalExpressionNode
        {
            public string RelationOperator { get; }
            public string FieldName { get; }
            public Token ValueToken { get; }

            public Relation(string relationOperator, string fieldName, Token valueToken)
            {
                RelationOperator = relationOperator;
                FieldName = fieldName;
                ValueToken = valueToken;
            }

            public override string ToString() => RelationOperator + "(" + FieldName + "," + ValueToken.Value + ")";
        }

        private enum AssociativityTypes
        {
            Left,
            Right,
            None
        }

        /// <summary>
        /// Parse uses this for the kind of token it expects next, not the kind it last saw.
        /// </summary>
        protected enum TokenType
        {
            Operand,
            Operator
        }

        protected abstract TExpression CreateTrue();
        protected abstract TExpression CreateNot(TExpression expression);
        protected abstract TExpression CreateOr(TExpression left, TExpression right);
        protected abstract TExpression CreateAnd(TExpression left, TExpression right);
        protected abstract TExpression CreatePredicate(Token token);

        /// <summary>
        /// With allowRelations, seven comparison operators are added at precedence 4, above not, so
        /// '$x = 1 and not $y = 2' reduces each comparison before the logical operators around it.
        /// </summary>
        protected LogicalExpressionParser(bool allowRelations)
        {
            // Parentheses get the lowest precedences and zero arguments, so IsUnary and IsBinary
            // reject them and the binary reduce loop in Parse stops at '('; ';' is a second
            // spelling of 'or'; word operators match case-sensitively as whole tokens.
            _operators = new Dictionary<string, (int precedence, AssociativityTypes associativity, int numberOfArguments, Action<Stack<ILogicalExpressionNode>> handler)>
            {
                {"(", (-2, AssociativityTypes.None, 0, null)},
                {")", (-1, AssociativityTypes.None, 0, null)},
                {"or", (0, AssociativityTypes.Left, 2, s => PushBinaryPredicateExpression(s, CreateOr))},
                {";", (0, AssociativityTypes.Left, 2, s => PushBinaryPredicateExpression(s, CreateOr))},
                {"and", (1, AssociativityTypes.Left, 2, s => PushBinaryPredicateExpression(s, CreateAnd))},
                {"not", (2, AssociativityTypes.Right, 1, s => PushUnaryPredicateExpression(s, CreateNot))},
            };

            if (allowRelations)
            {
                // allow expressions like: $$estimate < 6
                _operators.Add(MatchOperator, (4, AssociativityTypes.Left, 2,
                                               s => PushRelationExpression(s, MatchOperator, CreateRelation)));
                _operators.Add(EqualsOperator, (4, AssociativityTypes.Left, 2,
                                               s => PushRelationExpression(s, EqualsOperator, CreateRelation)));
                _operators.Add(NotEqualsOperator, (4, AssociativityTypes.Left, 2,
                                                  s => PushRelationExpression(s, NotEqualsOperator, CreateRelation)));
                _operators.Add(GreaterThanOrEquals,
                               (4, AssociativityTypes.Left, 2,
                                s => PushRelationExpression(s, GreaterThanOrEquals, CreateRelation)));
                _operators.Add(GreaterThan,
                               (4, AssociativityTypes.Left, 2,
                                s => PushRelationExpression(s, GreaterThan, CreateRelation)));
                _operators.Add(LessThanOrEquals, (4, AssociativityTypes.Left, 2,
                                                  s => PushRelationExpression(s, LessThanOrEquals, CreateRelation)));
                _operators.Add(LessThan,
                               (4, AssociativityTypes.Left, 2,
                                s => PushRelationExpression(s, LessThan, CreateRelation)));
            }
        }

        /// <summary>
        /// Collects operand characters in tokenBuilder and flushes them into tokens when
        /// whitespace, a closing quote or an operator ends the word. An opening quote does not
        /// flush, so ab'c d' yields the single token "abc d"; an empty quoted string yields no
        /// token, and an unclosed quote runs to the end. Words like and/or/not come out as plain
        /// tokens that Parse looks up in _operators.
        /// </summary>
        private List<Token> Tokenize(string expression)
        {
            var tokens = new List<Token>();
            var tokenBuilder = new StringBuilder();
            // int.MaxValue makes the Math.Min in AddChar take the first added character's position
            // for each new token.
            int tokenIndex = int.MaxValue;

            bool inQuoted = false;
            char quoteChar = '\0';

            for (int i = 0; i < expression.Length; i++)
            {
                char ch = expression[i];

                if (inQuoted)
                {
                    // Inside quotes only the closing quote and valid escapes are special, so
                    // spaces and operator characters stay in the token, and \' or \" keeps a quote
                    // without ending it.
                    if (ch == quoteChar)
                    {
                        AddToken();
                        inQuoted = false;
                    }
                    else if (ch == ESCAPING_CHAR && TryGetEscapedChar(i, out char escaped))
                    {
                        i++; // overread the backslash (escaping char)

                        AddChar(i, escaped);
                    }
                    else
                    {
                        AddChar(i, ch);
                    }
                }
                else
                {
                    switch (ch)
                    {
                        case ESCAPING_CHAR:
                        {
                            if (TryGetEscapedChar(i, out char escaped))
                            {
                                i++; // overread the backslash (escaping char)

                                AddChar(i, escaped);
                                continue;
                            }

                            break;
                        }
                        // A quote only switches mode; the quote character itself is never stored.
                        case '"' or '\'':
                        {
                            inQuoted = true;
                            quoteChar = ch;

                            continue;
                        }
                        
                        case '\t' or ' ':
                        {
                            AddToken();
                            continue;
                        }
                    }

                    // Reached for every other unquoted character, including a backslash that
                    // escapes nothing, which matches no operator and falls to AddChar.
                    string op = ch.ToString();
                    bool foundPrefixedOp = false;

                    // Candidates are the relation operators longer than one character that start
                    // with ch ('>=' for '>', '<=' for '<', '!=' for '!'); a match needs at least
                    // one character after the operator, and i moves to its last character so
                    // scanning resumes after it.
                    foreach (string prefixedOperator in GetPrefixedOperators(op))
                    {
                        if (expression.Length > i + prefixedOperator.Length)
                        {
                            if (expression.Substring(i, prefixedOperator.Length) == prefixedOperator)
                            {
                                foundPrefixedOp = true;
                                op = prefixedOperator;
                                i += prefixedOperator.Length - 1;
                                break;
                            }
                        }
                    }

                    // overread not in field refs
                    if (foundPrefixedOp || IsPredicateOperator(op) || (IsRelationOperator(op) && (tokenBuilder.Length ==
                                                                                                  0 ||
                                                                                                  (tokenBuilder.Length >
                                                                                                   0 &&
                                                                                                   tokenBuilder[0] ==
                                                                                                   FIELD_REF_PREFIX))))
                    {
                        // A two-character relation operator, '(', ')' or ';' always splits the
                        // word, while a single-character relation operator splits only at a word
                        // start or after a '$' word: 'a=b' stays one operand, '$a=b' gives '$a',
                        // '=', 'b'.
                        AddToken();
                        tokens.Add(new Token(i, op));
                    }
                    else
                    {
                        // Any other character, including a single-character relation operator
                        // inside a word not starting with '$', stays part of the current operand.
                        AddChar(i, ch);
                    }
                }
            }

            // Flushes the last word, which has no trailing delimiter.
            AddToken();

            return tokens;

            bool TryGetEscapedChar(int index, out char escapedChar)
            {
                // escapedChar is only meaningful when this returns true.
                escapedChar = '\0';
                if (expression.Length <= index + 1)
                {
                    return false;
                }

                escapedChar = expression[index + 1];

                return ESCAPED_CHARS.Contains(escapedChar);
            }

            void AddChar(int index, char ch)
            {
                tokenIndex = Math.Min(index, tokenIndex);
                tokenBuilder.Append(ch);
            }

            void AddToken()
            {
                if (tokenBuilder.Length > 0)
                {
                    tokens.Add(new Token(tokenIndex, tokenBuilder.ToString()));
                    tokenBuilder.Clear();
                    tokenIndex = int.MaxValue;
                }
            }
        }

        /// <summary>
        /// Operators wait on the operators stack until a later one of lower or equal precedence, a
        /// ')' or the end of input forces them out; each pop reduces the expressions stack through
        /// PushExpr. lastTokenType is the kind expected next: Operand at the start and after an
        /// operator or '(', Operator after an operand or ')'. For 'a or b and c', 'and' stays above
        /// 'or' because 1 &gt; 0, and draining gives Or(a, And(b, c)).
        /// </summary>
        public virtual TExpression Parse(string infix)
        {
            var tokens = Tokenize(infix);
            if (!tokens.Any())
            {
                // Empty or whitespace-only input matches everything.
                return CreateTrue();
            }

            var operators = new Stack<Token>();
            var expressions = new Stack<ILogicalExpressionNode>();
            var lastTokenType = TokenType.Operand;

            foreach (var token in tokens)
            {
                // Unary not and '(' are accepted where an operand is expected and keep that
                // expectation, so 'not not a' and 'not (a)' parse; they are pushed without
                // reducing anything.
                if (IsUnary(token))
                {
                    // the last token was an operand, but we got a unary operator
                    Check(lastTokenType, TokenType.Operand, token);

                    operators.Push(token);

                    lastTokenType = TokenType.Operand;
                }
                else if (IsBinary(token))
                {
                    // the last token was an operator, but we got a binary operator
                    Check(lastTokenType, TokenType.Operator, token);

                    // Reduces pending operators that bind at least as tightly; '(' at -2 stops the
                    // loop, and a pending not (2) is reduced before and/or, so 'not a and b'
                    // becomes And(Not(a), b).
                    while (operators.Count > 0 && IsOperator(operators.Peek()) &&
                           ((_operators[token.Value].associativity == AssociativityTypes.Left &&
                             _operators[token.Value].precedence <= _operators[operators.Peek().Value].precedence) ||
                            (_operators[token.Value].associativity == AssociativityTypes.Right &&
                             _operators[token.Value].precedence < _operators[operators.Peek().Value].precedence)))
                    {
                        PushExpr(operators.Pop(), expressions);
                    }

                    operators.Push(token);

                    lastTokenType = TokenType.Operand;
                }
                else if ("(".Equals(token.Value))
                {
                    // the last token was an operand, but we got an opening parenthesis
                    Check(lastTokenType, TokenType.Operand, token);

                    operators.Push(token);

                    lastTokenType = TokenType.Operand;
                }
                else if (")".Equals(token.Value))
                {
                    // the last token was an operator, but we got a closing parenthesis
                    Check(lastTokenType, TokenType.Operator, token);

                    // Drains back to the matching '('; an empty stack afterwards means there was
                    // none.
                    while (operators.Count > 0 && !"(".Equals(operators.Peek().Value))
                    {
                        PushExpr(operators.Pop(), expressions);
                    }

                    if (operators.Count == 0)
                    {
                        throw new LogicalExpressionException("Syntax error. Unmatched )");
                    }

                    if ("(".Equals(operators.Peek().Value))
                    {
                        operators.Pop();
                    }

                    // A closed group counts as a finished operand, so an operator must follow.
                    lastTokenType = TokenType.Operator;
                }
                else
                {
                    // the last token was an operand, but we got another operand
                    Check(lastTokenType, TokenType.Operand, token);

                    // Whether this operand becomes a predicate, a field name or a relation value
                    // is decided by the operator that later consumes it.
                    PushExpr(token, expressions);

                    lastTokenType = TokenType.Operator;
                }
            }

            // No check for a trailing operator is needed: in 'a and' the handler finds only one
            // node and Pop throws.
            while (operators.Count > 0)
            {
                if ("(".Equals(operators.Peek().Value))
                {
                    throw new LogicalExpressionException("Syntax error. Unmatched (");
                }

                PushExpr(operators.Pop(), expressions);
            }

            // A lone operand becomes CreatePredicate of its token.
            return EnsurePredicate(Pop(expressions));
        }

        private bool IsNonEscapedCharacter(char ch) => char.IsLetterOrDigit(ch) || ch == '*' || ch == '.';

        /// <summary>
        /// For 'and a', the expected kind is operand and the actual kind is operator, so this
        /// throws before anything is pushed.
        /// </summary>
        private void Check(TokenType expectedTokenType, TokenType tokenType, Token token)
        {
            if (expectedTokenType != tokenType)
            {
                ThrowInvalidTokenError(token, expectedTokenType, tokenType);
            }
        }

        /// <summary>
        /// If an override returns instead of throwing, Parse goes on with the offending token.
        /// </summary>
        protected virtual void ThrowInvalidTokenError(Token token, TokenType expectedTokenType,
                                                      TokenType actualTokenType)
        {
            throw new LogicalExpressionException($"Syntax error near '{token.Value}'. Expected '{expectedTokenType.ToString().ToLowerInvariant()}', but got '{actualTokenType.ToString().ToLowerInvariant()}'");
        }

        /// <summary>
        /// Turns a missing operator argument into a LogicalExpressionException instead of the
        /// InvalidOperationException that Stack.Pop throws.
        /// </summary>
        private T Pop<T>(Stack<T> stack)
        {
            if (!stack.Any())
            {
                throw new LogicalExpressionException("The expression stack is empty. Did you miss an argument for an operator?");
            }

            return stack.Pop();
        }

        private void PushUnaryPredicateExpression(Stack<ILogicalExpressionNode> expressions,
                                                  Func<TExpression, TExpression> factory)
        {
            expressions.Push(factory(EnsurePredicate(Pop(expressions))));
        }

        private void PushBinaryPredicateExpression(Stack<ILogicalExpressionNode> expressions,
                                                   Func<TExpression, TExpression, TExpression> factory)
        {
            // The right operand was pushed last, so it is popped first; this keeps source order
            // for the factory, which matters because Or and And evaluate left first.
            var right = EnsurePredicate(Pop(expressions));
            var left = EnsurePredicate(Pop(expressions));

            expressions.Push(factory(left, right));
        }

        /// <summary>
        /// Raw Operand and Relation nodes are converted first; a node that already is a TExpression
        /// (from an earlier handler or an overridden CreateOperand/CreateRelation) passes through,
        /// and anything else is rejected.
        /// </summary>
        private TExpression EnsurePredicate(ILogicalExpressionNode expression)
        {
            if (expression is Operand op)
            {
                return CreatePredicate(op.Token);
            }

            if (expression is Relation relation)
            {
                return CreateRelationPredicate(relation.RelationOperator, relation.FieldName, relation.ValueToken);
            }

            if (expression is TExpression expr)
            {
                return expr;
            }

            throw new LogicalExpressionException($"The expression is not a predicate: '{expression}'");
        }

        /// <summary>
        /// Accepts only a raw operand starting with '$' and returns its text with the prefix kept,
        /// e.g. '$$estimate'.
        /// </summary>
        private string EnsureFieldReference(ILogicalExpressionNode expression)
        {
            if (expression is Operand op)
            {
                if (op.Token.Value.StartsWith(FIELD_REF_PREFIX.ToString()))
                {
                    return op.Token.Value;
                }
            }

            throw new LogicalExpressionException(
                $"The expression is not a field reference: '{expression}'"); // e.g. "$$estimate")
        }

        /// <summary>
        /// Any raw operand, including one starting with '$', can be a value; a relation or combined
        /// predicate cannot.
        /// </summary>
        private Token EnsureValue(ILogicalExpressionNode expression)
        {
            if (expression is Operand op)
            {
                return op.Token; // e.g. 6 (of $$estimate < 6)
            }

            throw new LogicalExpressionException($"The expression is not a value: '{expression}'");
        }

        /// <summary>
        /// The value is on top and the field below, so '$x &gt;= 5' yields field '$x' and value
        /// '5', while '5 &gt;= $x' fails in EnsureFieldReference because '5' lacks the prefix.
        /// </summary>
        private void PushRelationExpression(Stack<ILogicalExpressionNode> expressions, string relationOperator,
                                            Func<string, string, Token, ILogicalExpressionNode> factory)
        {
            Token valueToken = EnsureValue(Pop(expressions));
            string fieldName = EnsureFieldReference(Pop(expressions));
            expressions.Push(factory(relationOperator, fieldName, valueToken));
        }

        /// <summary>
        /// Tokens with a handler reduce the stack; every other token becomes an operand node
        /// through CreateOperand.
        /// </summary>
        private void PushExpr(Token token, Stack<ILogicalExpressionNode> expressions)
        {
            if (_operators.TryGetValue(token.Value, out var op) && op.handler != null)
            {
                op.handler(expressions);
            }
            else
            {
                expressions.Push(CreateOperand(token));
            }
        }

        private bool IsUnary(Token token)
        {
            return _operators.TryGetValue(token.Value, out var op) && op.numberOfArguments == 1;
        }

        private bool IsBinary(Token token)
        {
            return _operators.TryGetValue(token.Value, out var op) && op.numberOfArguments == 2;
        }

        private bool IsOperator(Token token)
        {
            return IsOperator(token.Value);
        }

        private bool IsOperator(string value)
        {
            return _operators.ContainsKey(value);
        }

        /// <summary>
        /// In Tokenize only the single-character entries '(', ')' and ';' can reach this check.
        /// </summary>
        private bool IsPredicateOperator(string op) =>
            _operators.TryGetValue(op, out var opInfo) && opInfo.precedence < RELATION_PRECEDENCE;

        private bool IsRelationOperator(string op) =>
            _operators.TryGetValue(op, out var opInfo) && opInfo.precedence >= RELATION_PRECEDENCE;

        /// <summary>
        /// Runs for every unquoted non-space character and yields nothing when relations are
        /// disabled.
        /// </summary>
        private IEnumerable<string> GetPrefixedOperators(string opPrefix) =>
            _operators.Where(o => o.Value.precedence >= RELATION_PRECEDENCE && o.Key.Length > 1 &&
                                 o.Key.StartsWith(opPrefix)).Select(o => o.Key);

        protected virtual ILogicalExpressionNode CreateRelation(string relationOperator, string fieldName,
                                                       Token valueToken) =>
            new Relation(relationOperator, fieldName, valueToken);

        protected virtual ILogicalExpressionNode CreateOperand(Token token) => new Operand(token);

        /// <summary>
        /// A subclass built with allowRelations must override this, or any relation in the input
        /// throws here during conversion.
        /// </summary>
        protected virtual TExpression CreateRelationPredicate(string relationOperator, string fieldName, Token valueToken)
        {
            throw new NotSupportedException();
        }
    }
}
