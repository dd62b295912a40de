/*
 * Evaluates parsed conditions against local test case inputs and selects conditional values. A
 * null condition counts as satisfied, and an input that provides sub-inputs is retried on each of
 * them when the input itself fails. TryEvaluateConditionalValue returns the value of the first
 * satisfied pair and expands string values with the wildcard text captured during that evaluation.
 * The exception type the parser raises for malformed conditions is declared here too.
 */
using static BelroDor.Expressions.LogicalExpressions;
using BelroDor.Expressions;

namespace BelroDor.Expressions
{
    public static class LocalTestCaseExpressions
    {
        public static bool DoesSatisfyCondition(
            Parsing.ISourceDocument sourceDocument, 
            Parsing.ILocalArtifact localArtifact,
            ILocalTestCaseExpression condition,
            IExpressionEvaluationContext evaluationContext = null)
        {
            return DoesSatisfyCondition(new LocalTestCaseExpressionInput(sourceDocument, localArtifact), condition, evaluationContext);
        }

        /// <summary>
        /// Sub-inputs are tried only after the input itself fails, and the loop stops at the first
        /// match. The returned value is the last evaluation's result.
        /// </summary>
        public static bool DoesSatisfyCondition<TInput>(TInput localTestCaseExpressionInput, ILogicalExpression<TInput> condition, IExpressionEvaluationContext evaluationContext = null)
        {
            if (condition == null)
                return true;

            var result = condition.Evaluate(localTestCaseExpressionInput, evaluationContext);

            if (!result && localTestCaseExpressionInput is ISubExpressionInputProvider<TInput> subExpressionInputProvider)
            {
                var subInputs = subExpressionInputProvider.GetSubInputs();

                if (subInputs != null)
                {
                    foreach (var subInput in subInputs)
                    {
                        // Reset runs before each retry so the context reflects the sub-input being
                        // tested.
                        evaluationContext?.Reset();
                        result = condition.Evaluate(subInput, evaluationContext);
                        if (result)
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs are tried in array order and the first satisfied one wins. Each pair gets a fresh
        /// context, so captures from failed pairs cannot leak into the value. When nothing matches,
        /// value is default and the result is false.
        /// </summary>
        public static bool TryEvaluateConditionalValue<TValue>(
            ILocalTestCaseExpressionInput localTestCaseExpressionInput,
            (ILocalTestCaseExpression condition, TValue value)[] conditionalValues,
            out TValue value,
            System.Func<string, string, string> wildcardTransformation = null)
        {
            value = default;

            foreach (var conditionalValue in conditionalValues)
            {
                ExpressionEvaluationContext context = new ExpressionEvaluationContext();
                if (DoesSatisfyCondition(localTestCaseExpressionInput, conditionalValue.condition, context))
                {
                    // Only string values are expanded with the captures and the optional
                    // wildcardTransformation; values of other types are returned as stored.
                    if (conditionalValue.value is string v)
                        value = (TValue)(object)Expressions.ValueEvaluator.GetValue(v, context.Captures, wildcardTransformation);
                    else
                        value = conditionalValue.value;
                    return true;
                }
            }

            return false;
        }
    }

    public class LogicalExpressionException : System.Exception
    {
        public LogicalExpressionException(string message) : base(message)
        {
        }

        public LogicalExpressionException(string message, System.Exception inner) : base(message, inner)
        {
        }
    }

}
