/*
 * Fills numbered placeholders in a value pattern with captured text, optionally passing each value
 * and its loader name through a transformation.
 */
using BelroDor.Utils;
using System.Text.RegularExpressions;

namespace BelroDor.Expressions
{
    public static class ValueEvaluator
    {
        public static string GetValue(string valuePattern, IReadOnlyCollection<IExpressionEvaluationCapture> captures, Func<string, string, string> wildcardTransformation = null)
        {
            // With no captures the pattern is returned as is, placeholders included.
            if (!captures.Any())
                return valuePattern;

            // Placeholders are 1-based: with captures ["42", "x"], "id-{1}-{2:up}" uses "42" and
            // "x", the second with loader "up". An index beyond the captures, or {0}, finds no
            // element and the placeholder text is kept, as it is when the transformation returns
            // null. A digit run too large for int makes int.Parse throw.
            return Regex.Replace(valuePattern, @"\{(?<index>\d+)(\:(?<loader>\w+))?\}", m => 
                TransformValue(captures.ElementAtOrDefault(int.Parse(m.Groups["index"].Value) - 1)?.Value, GetLoader(m), wildcardTransformation) ?? m.Value);
        }

        static string TransformValue(string value, string loader, Func<string, string, string> wildcardTransformation)
        {
            // The transformation receives null as the loader when the placeholder has no ":name"
            // part.
            if (value != null && wildcardTransformation != null)
                return wildcardTransformation(value, loader);

            return value;
        }

        static string GetLoader(Match match)
        {
            if (!match.Groups["loader"].Success)
                return null;

            return match.Groups["loader"].Value;
        }
    }
}
