/*
 * Collects the results of evaluating an expression: captured values kept sorted by index, and the
 * set of tag literals that matched. Both stores are created lazily on first registration, so a
 * context with nothing registered returns empty collections. Reset clears both without discarding
 * them, so one context can be reused across evaluations.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.Expressions
{
    public class ExpressionEvaluationContext : IExpressionEvaluationContext
    {
        /// <summary>
        /// Orders captures by Index and places a null capture before any non-null one.
        /// </summary>
        private sealed class CaptureIndexComparer : IComparer<ExpressionEvaluationCapture>
        {
            public static readonly CaptureIndexComparer Instance = new CaptureIndexComparer();

            public int Compare(ExpressionEvaluationCapture? x, ExpressionEvaluationCapture? y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (ReferenceEquals(null, y)) return 1;
                if (ReferenceEquals(null, x)) return -1;
                return x.Index.CompareTo(y.Index);
            }
        }

        private List<ExpressionEvaluationCapture>? _captures;
        private HashSet<string>? _matchedTags;

        /// <summary>
        /// Returns the live list itself, so later registrations show through an earlier reference.
        /// </summary>
        public IReadOnlyCollection<IExpressionEvaluationCapture> Captures =>
            (IReadOnlyCollection<IExpressionEvaluationCapture>?)_captures ??
            Array.Empty<IExpressionEvaluationCapture>();

        /// <summary>
        /// Copies the set into a new array on each call, with duplicate tags already removed.
        /// </summary>
        public string[] MatchedTags => _matchedTags?.ToArray() ?? Array.Empty<string>();

        public void RegisterCapture(string value, int index)
        {
            if (_captures == null)
            {
                _captures = new List<ExpressionEvaluationCapture>();
            }
            var capture = new ExpressionEvaluationCapture(value, index);
            // BinarySearch returns the complement of the insertion point when no equal index
            // exists, and otherwise inserts right after the match it found. For example, with
            // indices 1 and 3, adding 2 gives ~1, so it is inserted at position 1.
            var foundIndex = _captures.BinarySearch(capture, CaptureIndexComparer.Instance);
            var insertPosition = (foundIndex < 0 ? ~foundIndex : foundIndex + 1);
            _captures.Insert(insertPosition, capture);
        }

        public void RegisterLiteralMatch<TExpression>(string literal, TExpression literalExpression)
        {
            // Only plain and regex tag literals are recorded; other literal matches are ignored.
            if (literalExpression is LocalTestCaseExpressionParser.TagLiteral || literalExpression is LocalTestCaseExpressionParser.RegexTagLiteral)
            {
                RegisterTagMatch(literal);
            }
        }

        public void Reset()
        {
            _captures?.Clear();
            _matchedTags?.Clear();
        }

        private void RegisterTagMatch(string tag)
        {
            if (_matchedTags == null)
            {
                _matchedTags = new HashSet<string>();
            }
            _matchedTags.Add(tag);
        }
    }
}
