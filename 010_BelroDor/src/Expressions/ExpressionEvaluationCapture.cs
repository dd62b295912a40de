/*
 * Holds one captured string and its position; ToString returns an empty string when the captured
 * value is null.
 */
namespace BelroDor.Expressions
{
    public class ExpressionEvaluationCapture : IExpressionEvaluationCapture
    {
        public string Value { get; }

        public int Index { get; }

        public ExpressionEvaluationCapture(string? value, int index)
        {
            Value = value;
            Index = index;
        }

        public override string ToString()
        {
            return Value ?? "";
        }
    }
}
