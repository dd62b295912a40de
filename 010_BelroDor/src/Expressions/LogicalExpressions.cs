/*
 * Supplies the ILogicalExpression building blocks: constant True and False, and Or, And and Not
 * nodes that wrap child expressions. Evaluate gives a plain bool through C#'s short-circuit
 * operators. EvaluatePartial works in three-valued logic, with Indeterminate for an unknown
 * result, and returns early only when the left side settles the outcome. Negate is the public way
 * to wrap an expression in the internal Not node.
 */
using System;
using JetBrains.Annotations;

namespace BelroDor.Expressions
{
    public static class LogicalExpressions
    {
        [PublicAPI]
        public class True<TInput> : ILogicalExpression<TInput>
        {
            public bool Evaluate(TInput input, IExpressionEvaluationContext evaluationContext) => true;

            public PartialBoolean
                EvaluatePartial(TInput input,
                                IExpressionEvaluationContext evaluationContext = null) => PartialBoolean.True;

            public override string ToString() => "True";
        }

        [PublicAPI]
        public class False<TInput> : ILogicalExpression<TInput>
        {
            public bool Evaluate(TInput input, IExpressionEvaluationContext evaluationContext) => false;

            public PartialBoolean
                EvaluatePartial(TInput input,
                                IExpressionEvaluationContext evaluationContext = null) => PartialBoolean.False;

            public override string ToString() => "False";
        }

        [PublicAPI]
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
            /// The right side runs only when the left is false.
            /// </summary>
            public bool Evaluate(TInput input, IExpressionEvaluationContext evaluationContext) =>
                _left.Evaluate(input, evaluationContext) || _right.Evaluate(input, evaluationContext);

            /// <summary>
            /// A True left side decides without evaluating the right; otherwise the right result is
            /// returned, except that Indeterminate with False stays Indeterminate. Traced: False
            /// with x gives x, Indeterminate with True gives True, Indeterminate with Indeterminate
            /// gives Indeterminate.
            /// </summary>
            public PartialBoolean EvaluatePartial(TInput input,
                                                  IExpressionEvaluationContext evaluationContext = null)
            {
                var leftResult = _left.EvaluatePartial(input, evaluationContext);
                if (leftResult == PartialBoolean.True) // true or *
                {
                    return PartialBoolean.True;
                }

                var rightResult = _right.EvaluatePartial(input, evaluationContext);
                if (leftResult == PartialBoolean.Indeterminate && rightResult == PartialBoolean.False) // *(?) or false
                {
                    return PartialBoolean.Indeterminate;
                }

                return rightResult;
            }

            /// <summary>
            /// Parenthesized with spaces around each part, e.g. '( a or b )', using the children's
            /// own ToString.
            /// </summary>
            public override string ToString() => "( " + _left + " or " + _right + " )";
        }

        internal class And<TInput> : ILogicalExpression<TInput>
        {
            private readonly ILogicalExpression<TInput> _left;
            private readonly ILogicalExpression<TInput> _right;

            public And(ILogicalExpression<TInput> left,
                       ILogicalExpression<TInput> right)
            {
                _left = left;
                _right = right;
            }

            /// <summary>
            /// The right side runs only when the left is true.
            /// </summary>
            public bool Evaluate(TInput input, IExpressionEvaluationContext evaluationContext) =>
                _left.Evaluate(input, evaluationContext) && _right.Evaluate(input, evaluationContext);

            /// <summary>
            /// Mirror of Or: a False left side decides without evaluating the right; Indeterminate
            /// with True stays Indeterminate; otherwise the right result is returned, so True with
            /// x gives x and Indeterminate with False gives False.
            /// </summary>
            public PartialBoolean EvaluatePartial(TInput input, IExpressionEvaluationContext evaluationContext = null)
            {
                var leftResult = _left.EvaluatePartial(input, evaluationContext);
                if (leftResult == PartialBoolean.False) // false and *
                {
                    return PartialBoolean.False;
                }

                var rightResult = _right.EvaluatePartial(input, evaluationContext);
                if (leftResult == PartialBoolean.Indeterminate && rightResult == PartialBoolean.True) // *(?) and true
                {
                    return PartialBoolean.Indeterminate;
                }

                return rightResult;
            }

            public override string ToString() => "( " + _left + " and " + _right + " )";
        }

        internal class Not<TInput> : ILogicalExpression<TInput>
        {
            private readonly ILogicalExpression<TInput> _expr;

            public Not(ILogicalExpression<TInput> expr)
            {
                _expr = expr;
            }

            public bool Evaluate(TInput input, IExpressionEvaluationContext evaluationContext) =>
                !_expr.Evaluate(input, evaluationContext);

            /// <summary>
            /// Swaps True and False and passes Indeterminate, or any other value, through
            /// unchanged.
            /// </summary>
            public PartialBoolean EvaluatePartial(TInput input, IExpressionEvaluationContext evaluationContext = null) =>
                _expr.EvaluatePartial(input, evaluationContext) switch
                {
                    PartialBoolean.False => PartialBoolean.True,
                    PartialBoolean.True => PartialBoolean.False,
                    var other => other
                };

            public override string ToString() => "not ( " + _expr + " )";
        }

        /// <summary>
        /// Throws ArgumentNullException for null; negating twice nests to Not(Not(x)) rather than
        /// returning x.
        /// </summary>
        [PublicAPI]
        public static ILogicalExpression<TInput> Negate<TInput>(this ILogicalExpression<TInput> tagExpression)
        {
            if (tagExpression == null) throw new ArgumentNullException(nameof(tagExpression));

            return new Not<TInput>(tagExpression);
        }
    }
}
