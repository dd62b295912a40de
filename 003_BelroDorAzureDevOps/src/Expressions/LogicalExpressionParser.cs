/*
 * Parses infix boolean filter text into an expression tree in two stages. A character tokenizer
 * handles quotes, backslash escapes, whitespace and one-character operators. A shunting-yard pass
 * then builds nodes directly on an operand stack instead of emitting postfix text. Subclasses
 * supply the node factories, so the same grammar serves different kinds of input.
 * LogicalExpressions holds the generic True, False, Or, And and Not nodes that the subclasses'
 * node classes derive from. Syntax problems surface as LogicalExpressionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelroDor.AzureDevOps.Expressions
{
    public class LogicalExpressionException : Exception
    {
        public LogicalExpressionException(string message)
            : base(message)
        {
        }

        public LogicalExpressionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public abstract class LogicalExpressionParser<TExpression, TInput> where TExpression : ILogicalExpression<TInput>
    {
        private const char ESCAPING_CHAR = '\\';

        /// <summary>
        /// The operator table is keyed by exact token text with the default case-sensitive
        /// comparer, so "OR" or "And" are read as operands. Parentheses have negative priorities
        /// and no parse action. This keeps them below every real operator during precedence popping
        /// and lets them be handled separately.
        /// </summary>
        private readonly Dictionary<string, (int priority, AssociativityTypes associativity, int argumentsCount, Action<Stack<TExpression>> parse)> _operators;

        private enum AssociativityTypes
        {
            Left,
            Right,
            None
        }

        private enum TokenType
        {
            Operand,
            Operator,
        }

        /// <summary>
        /// "or" and ";" are interchangeable and both build an Or node. "and" binds tighter than
        /// "or", and "not" binds tighter than both.
        /// </summary>
        protected LogicalExpressionParser()
        {
            _operators = new Dictionary<string, (int priority, AssociativityTypes associativity, int argumentsCount, Action<Stack<TExpression>> parse)>
            {
                { "(", (priority: -2, associativity: AssociativityTypes.None, argumentsCount: 0, default) },
                { ")", (priority: -1, associativity: AssociativityTypes.None, argumentsCount: 0, default) },

                { "or", (priority: 0, associativity: AssociativityTypes.Left, argumentsCount: 2, s => PushBinaryExpression(s, CreateOr)) },
                { ";", (priority: 0, associativity: AssociativityTypes.Left, argumentsCount: 2, s => PushBinaryExpression(s, CreateOr)) },
                { "and", (priority: 1, associativity: AssociativityTypes.Left, argumentsCount: 2, s => PushBinaryExpression(s, CreateAnd)) },

                { "not", (priority: 2, associativity: AssociativityTypes.Right, argumentsCount: 1, s => PushUnaryExpression(s, CreateNot)) },
            };
        }

        /// <summary>
        /// Only the one-character operators "(", ")" and ";" split words apart. "and", "or" and
        /// "not" become separate tokens only when surrounded by whitespace. Example: "a;(b and c)"
        /// gives the tokens a ; ( b and c ).
        /// </summary>
        private List<string> Tokenize(string expression)
        {
            var tokens = new List<string>();
            var token = new StringBuilder();

            void AddToToken(char ch) => token.Append(ch);

            void EndToken()
            {
                if (token.Length > 0)
                {
                    tokens.Add(token.ToString());
                    token.Clear();
                }
            }

            bool escape = false;
            bool quote = false;
            char quoteChar = '\0';

            foreach (char ch in expression)
            {
                // A backslash before a letter or digit is kept in the token, so "\d" stays as two
                // characters. The current character then falls through to the normal handling
                // below.
                if (escape && IsNonEscapedCharacter(ch))
                {
                    AddToToken(ESCAPING_CHAR); //add escaping character for regex matching
                    escape = false;
                }

                // Any other escaped character is added literally, so "\(" becomes part of a word
                // rather than an operator token.
                if (escape)
                {
                    AddToToken(ch);
                    escape = false;
                }
                else if (quote)
                {
                    // Inside quotes only the matching quote character ends the token. An empty
                    // quoted pair produces no token, because EndToken skips empty text.
                    if (ch == quoteChar)
                    {
                        EndToken();
                        quote = false;
                    }
                    else if (ch == ESCAPING_CHAR)
                    {
                        escape = true;
                    }
                    else
                    {
                        AddToToken(ch);
                    }
                }
                else
                {
                    switch (ch)
                    {
                        case ESCAPING_CHAR:
                            escape = true;
                            continue;
                        // An opening quote does not end the current token, so ab"c d" yields the
                        // single token "abc d".
                        case '"':
                        case '\'':
                            quote = true;
                            quoteChar = ch;
                            continue;
                        case ' ':
                        case '\t':
                            EndToken();
                            continue;
                    }

                    if (IsOperator(ch.ToString()))
                    {
                        EndToken();
                        tokens.Add(ch.ToString());
                    }
                    else
                    {
                        AddToToken(ch);
                    }
                }
            }

            // Flushes the last word, including the contents of an unclosed quote. A backslash at
            // the very end adds nothing.
            EndToken();

            return tokens;
        }

        protected abstract TExpression CreateTrue();
        protected abstract TExpression CreateNot(TExpression expression);
        protected abstract TExpression CreateOr(TExpression left, TExpression right);
        protected abstract TExpression CreateAnd(TExpression left, TExpression right);
        protected abstract TExpression CreateOperand(string token);

        public virtual TExpression Parse(string infix)
        {
            var tokens = Tokenize(infix);

            // Empty or whitespace-only text yields the subclass's True node.
            if (!tokens.Any())
            {
                return CreateTrue();
            }

            // postfix holds pending operators and open parentheses; stack holds subexpressions
            // already built.
            var postfix = new Stack<string>();
            var stack = new Stack<TExpression>();

            // lastTokenType actually records the kind of token expected next. It is Operand at the
            // start and after any operator or "(", and Operator after an operand or ")". Check
            // throws on a mismatch: "a b" fails with "Expected operator", and "a and or b" fails
            // with "Expected operand".
            var lastTokenType = TokenType.Operand;

            foreach (var token in tokens)
            {
                // "not" is prefix, so it is only stacked here. It is applied later, when a
                // lower-priority operator, a ")" or the end of input pops it. The next token is
                // still expected to be an operand, so "not not a" is accepted.
                if (IsUnary(token))
                {
                    Check(lastTokenType, TokenType.Operand);
                    postfix.Push(token);
                    lastTokenType = TokenType.Operand;
                }
                else if (IsBinary(token))
                {
                    Check(lastTokenType, TokenType.Operator);

                    // Before stacking the new operator, this pops stacked operators that bind at
                    // least as tightly. The loop stops at "(" because its priority is below any
                    // binary operator. Example: in "a or b and c", "and" does not pop "or", giving
                    // Or(a, And(b, c)). In "not a and b", "and" pops "not" first, giving
                    // And(Not(a), b).
                    while (postfix.Count > 0 && IsOperator(postfix.Peek()) && 
                           ((_operators[token].associativity == AssociativityTypes.Left && _operators[token].priority <= _operators[postfix.Peek()].priority) || 
                           (_operators[token].associativity == AssociativityTypes.Right && _operators[token].priority < _operators[postfix.Peek()].priority))
                          )
                    {
                        PushExpr(Pop(postfix), stack);
                    }
                    postfix.Push(token);
                    lastTokenType = TokenType.Operand;

                }
                else if ("(".Equals(token))
                {
                    Check(lastTokenType, TokenType.Operand);
                    postfix.Push(token);
                    lastTokenType = TokenType.Operand;
                }
                else if (")".Equals(token))
                {
                    // A closing parenthesis applies everything back to the matching "(" and then
                    // discards it. "()" fails here with "Expected operand", since ")" must follow
                    // an operand.
                    Check(lastTokenType, TokenType.Operator);
                    while (postfix.Count > 0 && !"(".Equals(postfix.Peek()))
                    {
                        PushExpr(Pop(postfix), stack);
                    }
                    // Running out of stacked entries without meeting "(" means the ")" has no
                    // opening partner.
                    if (postfix.Count == 0)
                    {
                        throw new LogicalExpressionException("Syntax error. Unmatched )");
                    }
                    if ("(".Equals(postfix.Peek()))
                    {
                        Pop(postfix);
                    }
                    lastTokenType = TokenType.Operator;
                }
                else
                {
                    Check(lastTokenType, TokenType.Operand);
                    PushExpr(token, stack);
                    lastTokenType = TokenType.Operator;
                }
            }

            // At the end every pending operator is applied; a leftover "(" means it was never
            // closed.
            while (postfix.Count > 0)
            {
                if ("(".Equals(postfix.Peek()))
                {
                    throw new LogicalExpressionException("Syntax error. Unmatched (");
                }
                // A trailing operator, as in "a and", or a lone "not" runs out of operands here
                // and fails with "empty stack".
                PushExpr(Pop(postfix), stack);
            }

            // The one remaining node is the whole expression.
            return stack.Pop();
        }

        private bool IsNonEscapedCharacter(char ch)
        {
            return char.IsLetterOrDigit(ch);
        }

        /// <summary>
        /// Throws when the expected kind differs from the actual one; the message names the kind
        /// that was expected.
        /// </summary>
        private void Check(TokenType expectedTokenType, TokenType tokenType)
        {
            if (expectedTokenType != tokenType)
            {
                throw new LogicalExpressionException("Syntax error. Expected " + expectedTokenType.ToString().ToLowerInvariant());
            }
        }

        /// <summary>
        /// Turns popping an empty stack into LogicalExpressionException, so missing operands are
        /// reported like other syntax errors.
        /// </summary>
        private T Pop<T>(Stack<T> stack)
        {
            if (!stack.Any())
            {
                throw new LogicalExpressionException("empty stack");
            }
            return stack.Pop();
        }

        private void PushUnaryExpression(Stack<TExpression> stack, Func<TExpression, TExpression> factory)
        {
            stack.Push(factory(Pop(stack)));
        }

        /// <summary>
        /// The right operand is popped first, so operands keep their left-to-right order in the
        /// built node.
        /// </summary>
        private void PushBinaryExpression(Stack<TExpression> stack, Func<TExpression, TExpression, TExpression> factory)
        {
            var e2 = Pop(stack);
            stack.Push(factory(Pop(stack), e2));
        }

        /// <summary>
        /// Operators with a parse action reduce the operand stack; every other token becomes an
        /// operand through the subclass factory. Parentheses never arrive here, because Parse stops
        /// popping at "(" and never stacks ")".
        /// </summary>
        private void PushExpr(string token, Stack<TExpression> stack)
        {
            if (_operators.TryGetValue(token, out var item) &&
                item.parse != null)
            {
                item.parse(stack);
                return;
            }

            stack.Push(CreateOperand(token));
        }

        private bool IsUnary(string token)
        {
            return _operators.TryGetValue(token, out var item) && item.argumentsCount == 1;
        }

        private bool IsBinary(string token)
        {
            return _operators.TryGetValue(token, out var item) && item.argumentsCount == 2;
        }

        private bool IsOperator(string token)
        {
            return _operators.ContainsKey(token);
        }
    }

    /// <summary>
    /// Generic node types shared by every parser. ToString wraps each binary node in parentheses,
    /// so the printed form shows the tree's grouping.
    /// </summary>
    public static class LogicalExpressions
    {
        public static ILogicalExpression<TInput> Negate<TInput>(this ILogicalExpression<TInput> tagExpression)
        {
            if (tagExpression is null)
            {
                throw new ArgumentNullException(nameof(tagExpression));
            }
            return new Not<TInput>(tagExpression);
        }

        public class True<TInput> : ILogicalExpression<TInput>
        {
            public bool Evaluate(TInput input)
            {
                return true;
            }
        }

        public class False<TInput> : ILogicalExpression<TInput>
        {
            public bool Evaluate(TInput input)
            {
                return false;
            }
        }

        public class Or<TInput> : ILogicalExpression<TInput>
        {
            private readonly ILogicalExpression<TInput> _left;
            private readonly ILogicalExpression<TInput> _right;

            public Or(ILogicalExpression<TInput> left, ILogicalExpression<TInput> right)
            {
                _left = left;
                _right = right;
            }

            /// <summary>
            /// The right side is evaluated only when the left side is false.
            /// </summary>
            public bool Evaluate(TInput input)
            {
                return _left.Evaluate(input) || _right.Evaluate(input);
            }

            public override string ToString()
            {
                return "( " + _left + " or " + _right + " )";
            }
        }

        internal class And<TInput> : ILogicalExpression<TInput>
        {
            private readonly ILogicalExpression<TInput> _left;
            private readonly ILogicalExpression<TInput> _right;

            public And(ILogicalExpression<TInput> left, ILogicalExpression<TInput> right)
            {
                _left = left;
                _right = right;
            }

            public bool Evaluate(TInput input)
            {
                // The right side is evaluated only when the left side is true.
                return _left.Evaluate(input) && _right.Evaluate(input);
            }

            public override string ToString()
            {
                return "( " + _left + " and " + _right + " )";
            }
        }

        internal class Not<TInput>  : ILogicalExpression<TInput>
        {
            private readonly ILogicalExpression<TInput> _expr;

            public Not(ILogicalExpression<TInput> expr)
            {
                _expr = expr;
            }

            public bool Evaluate(TInput input)
            {
                return !_expr.Evaluate(input);
            }

            public override string ToString()
            {
                return "not ( " + _expr + " )";
            }
        }
    }
}
