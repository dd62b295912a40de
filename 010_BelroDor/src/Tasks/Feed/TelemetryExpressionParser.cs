/*
 * Evaluates feed-item conditions against telemetry key/value data. TelemetryExpressionParser fills
 * in the factory methods of the generic LogicalExpressionParser. Each relation becomes a
 * TelemetryPropertyEquality node, each not, and or becomes a thin wrapper over the shared
 * LogicalExpressions types, and bare predicates are rejected. At evaluation a
 * TelemetryExpressionInput supplies values by exact key or wildcard pattern, and a relation holds
 * when any of those values satisfies its operator.
 */
using BelroDor.Expressions;
using static BelroDor.Expressions.LogicalExpressions;
using BelroDor.Telemetry;

namespace BelroDor.Tasks.Feed
{
    public class TelemetryExpressionInput
    {
        public IDictionary<string, string> TelemetryData { get; }

        public TelemetryExpressionInput(IDictionary<string, string> telemetryData = null)
        {
            // A null argument falls back to the process-wide TelemetryContext.TelemetryData.
            TelemetryData = telemetryData ?? TelemetryContext.TelemetryData;
        }

        public string GetTelemetryValue(string propertyName)
        {
            return TelemetryData.TryGetValue(propertyName, out string value) ? value : null;
        }

        /// <summary>
        /// An exact key wins and yields only its value. Otherwise Regex.Escape turns '*' into "\*",
        /// which is replaced by a lazy wildcard in a case-insensitive, unanchored regex, so "Os*"
        /// matches both "OsVersion" and "HostOsName". Values are produced only as the caller
        /// enumerates.
        /// </summary>
        public IEnumerable<string> GetTelemetryValues(string propertyNamePattern)
        {
            if (TelemetryData.TryGetValue(propertyNamePattern, out var value))
            {
                yield return value;
            }
            else
            {
                var regex = new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(propertyNamePattern).Replace(@"\*", ".*?"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (var pair in TelemetryData.Where(p => regex.IsMatch(p.Key)))
                {
                    yield return pair.Value;
                }
            }   
        }
    }

    public class TelemetryExpressionParser : LogicalExpressionParser<ITelemetryExpression, TelemetryExpressionInput>
    {
        public TelemetryExpressionParser() : base(true)
        {
        }

        /// <summary>
        /// Bare tokens are not allowed; the exception makes FeedService treat the whole condition
        /// as false.
        /// </summary>
        protected override ITelemetryExpression CreatePredicate(Token token)
        {
            throw new NotSupportedException($"TelemetryExpressionParser.CreatePredicate: #{token.Index}:{token.Value}");
        }

        protected override ITelemetryExpression CreateRelationPredicate(string relationOperator, string fieldName, Token valueToken)
        {
            // The leading '$' of the field name is stripped, so the node stores the plain
            // telemetry key.
            return new TelemetryPropertyEquality(fieldName.TrimStart('$'), valueToken.Value, relationOperator);
        }

        protected override ITelemetryExpression CreateTrue()
        {
            return new True();
        }

        protected override ITelemetryExpression CreateNot(ITelemetryExpression expression)
        {
            return new Not(expression);
        }

        protected override ITelemetryExpression CreateOr(ITelemetryExpression left, ITelemetryExpression right)
        {
            return new Or(left, right);
        }

        protected override ITelemetryExpression CreateAnd(ITelemetryExpression left, ITelemetryExpression right)
        {
            return new And(left, right);
        }

        internal class TelemetryPropertyEquality : ITelemetryExpression
        {
            private readonly string _propertyNamePattern;
            private readonly string _expectedValue;
            private readonly string _relationOperator;
            private readonly Func<string, string, bool> _operator;

            /// <summary>
            /// "=" and "!=" compare case-insensitively; the ordering operators use the
            /// version-style comparison below, with "&gt;" built as not "&lt;=" and "&lt;" as not
            /// "&gt;="; "~" passes the telemetry value and the expected value to
            /// TelemetryContext.ContainsInList.
            /// </summary>
            static readonly Dictionary<string, Func<string, string, bool>> OperatorLogic= new()
            {
                    { "=", (a,b) => string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase) },
                    { "!=", (a,b) => !string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase) },
                    { ">=", LexicographicGreaterThanOrEquals },
                    { "<=", LexicographicLessThanOrEquals },
                    { ">", (a,b) => !LexicographicLessThanOrEquals(a, b) },
                    { "<", (a,b) => !LexicographicGreaterThanOrEquals(a, b) },
                    { "~", TelemetryContext.ContainsInList }
            };

            private static bool LexicographicLessThanOrEquals(string a, string b) => LexicographicalEquals(a, b, -1);

            private static bool LexicographicGreaterThanOrEquals(string a, string b) => LexicographicalEquals(a, b, 1);

            /// <summary>
            /// Returns whether the sign of comparing a with b, times expectedSign, is at least
            /// zero, so 1 means a &gt;= b and -1 means a &lt;= b. Values split on ':' if either
            /// contains one, else on '.', and are compared segment by segment: numerically when
            /// both parse as numbers, otherwise as case-insensitive text. If all shared segments
            /// tie, the longer value is greater. Example: "1.10" &gt;= "1.9" is true because 10
            /// &gt; 9 numerically.
            /// </summary>
            private static bool LexicographicalEquals(string a, string b, int expectedSign)
            {
                char[] separators = a.Contains(':') || b.Contains(':') ? [':'] : ['.'];

                var parts1 = Normalize(a);
                var parts2 = Normalize(b);

                for (int i = 0; i < Math.Min(parts1.Length, parts2.Length); i++)
                {
                    var n1 = parts1[i];
                    var n2 = parts2[i];

                    if (n1 != n2)
                    {
                        // Segments like "02" and "2" differ as text but not as numbers, so the
                        // loop moves on to the next segment.
                        if (double.TryParse(n1, out var d1) && double.TryParse(n2, out var d2))
                        {
                            if (Math.Abs(d1 - d2) >= 1e-6)
                            {
                                return Math.Sign(d1.CompareTo(d2)) * expectedSign >= 0;
                            }
                        }
                        else
                        {
                            return Math.Sign(string.Compare(n1, n2, StringComparison.InvariantCultureIgnoreCase)) * expectedSign >= 0;
                        }
                    }
                }

                return Math.Sign(parts1.Length.CompareTo(parts2.Length)) * expectedSign >= 0;

                // Drops trailing all-zero segments, so "1.2.0" and "1.2" both become [1, 2] and
                // compare equal, making ">" false between them.
                string[] Normalize(string s) => s.Split(separators).AsEnumerable().Reverse().SkipWhile(i => i.Length > 0 && i.All(c => c == '0')).Reverse().ToArray();
            }

            public TelemetryPropertyEquality(string propertyNamePattern, string expectedValue, string relationOperator)
            {
                _expectedValue = expectedValue;
                _relationOperator = relationOperator;
                _propertyNamePattern = propertyNamePattern;

                // An operator missing from OperatorLogic throws here, when the node is built.
                _operator = OperatorLogic[relationOperator];
            }

            /// <summary>
            /// Stops at the first matching value and registers it with the context if one is given;
            /// with no matching key the result is false, even for "!=".
            /// </summary>
            public bool Evaluate(TelemetryExpressionInput input, IExpressionEvaluationContext? evaluationContext = null)
            {
                foreach (string value in input.GetTelemetryValues(_propertyNamePattern))
                {
                    if (_operator(value, _expectedValue))
                    {
                        evaluationContext?.RegisterLiteralMatch<TelemetryPropertyEquality>(value, this);
                        return true;
                    }
                }

                return false;
            }

            public PartialBoolean EvaluatePartial(TelemetryExpressionInput input, IExpressionEvaluationContext? evaluationContext = null)
            {
                return Evaluate(input, evaluationContext).ToPartialBoolean();
            }

            public override string ToString()
            {
                return $"${_propertyNamePattern} {_relationOperator} '{_expectedValue}'";
            }
        }

        /// <summary>
        /// These wrappers make the shared logical node types also implement ITelemetryExpression,
        /// the node type this parser builds.
        /// </summary>
        internal class True : BelroDor.Expressions.LogicalExpressions.True<TelemetryExpressionInput>, ITelemetryExpression
        {

        }

        internal class False : BelroDor.Expressions.LogicalExpressions.False<TelemetryExpressionInput>, ITelemetryExpression
        {
        }

        internal class Not : BelroDor.Expressions.LogicalExpressions.Not<TelemetryExpressionInput>, ITelemetryExpression
        {
            public Not(ILogicalExpression<TelemetryExpressionInput> expr) : base(expr)
            {
            }
        }

        class Or : BelroDor.Expressions.LogicalExpressions.Or<TelemetryExpressionInput>, ITelemetryExpression
        {
            public Or(ILogicalExpression<TelemetryExpressionInput> left, ILogicalExpression<TelemetryExpressionInput> right) : base(left, right)
            {
            }
        }

        internal class And : BelroDor.Expressions.LogicalExpressions.And<TelemetryExpressionInput>, ITelemetryExpression
        {
            public And(ILogicalExpression<TelemetryExpressionInput> left, ILogicalExpression<TelemetryExpressionInput> right) : base(left, right)
            {
            }
        }
    }
}
