/*
 * Indexes a source string by its "\n" and "\r\n" breaks (a lone "\r" is not one) so that
 * zero-based line/column positions and flat character offsets convert both ways. The constructor
 * records each break's start and the start of the line after it. The line, position, indentation
 * and span helpers only read these two arrays, which never change after construction.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System;

namespace BelroDor.Utils.Code
{
    /// <summary>
    /// Splits up code and provides facilities for indexing it, handling different line breaks conventions and other
    /// source code handling.
    /// </summary>
    public class CodeFile
    {
        public CodeFile(string sourceCode)
        {
            SourceCode = sourceCode;
            var matches = NewLineRe.Matches(sourceCode);
            // Example: for "ab\r\ncd" the break matches at 2 with length 2, so the first array is
            // [2] and the second [4].
            _lineEndIndices = matches.OfType<Match>().Select(m => m.Index).ToArray();
            _lineEndIndicesIncludingLineBreak = matches.OfType<Match>().Select(m => m.Index + m.Length).ToArray();
        }

        /// <summary>
        /// The column is added to the line start without being checked against the line length.
        /// </summary>
        public int GetSourceCodeIndex(CodePosition position) => GetLineStartIndex(position.Line) + position.Column;

        public CodePosition GetPosition(int index)
        {
            var lineIndex = Array.BinarySearch(_lineEndIndicesIncludingLineBreak, index);
            var line = lineIndex < 0 ? ~lineIndex : lineIndex + 1;
            
            return new CodePosition(line, index - GetLineStartIndex(line));
        }

        public CodePosition GetLineEndPosition(int line, bool includingLineBreak = false)
        {
            var length = includingLineBreak ? GetLineLengthIncludingLineBreak(line) : GetLineLength(line);
            return new CodePosition(line, length);
        }

        private int GetLineStartIndex(int line) => line <= 0 ? 0 : _lineEndIndicesIncludingLineBreak[line - 1];

        /// <summary>
        /// Any line at or past the break count is the last line, which runs to the end of the text.
        /// </summary>
        private int GetLineEndIndex(int line) => line >= _lineEndIndices.Length ? SourceCode.Length : _lineEndIndices[line];

        private int GetLineLength(int line) => GetLineEndIndex(line) - GetLineStartIndex(line);

        private int GetLineEndIndexIncludingLineBreak(int line) =>
            line >= _lineEndIndicesIncludingLineBreak.Length
                ? SourceCode.Length
                : _lineEndIndicesIncludingLineBreak[line];

        private int GetLineLengthIncludingLineBreak(int line) => GetLineEndIndexIncludingLineBreak(line) - GetLineStartIndex(line);

        /// <summary>
        /// This is one more than the break count, so text that ends in a break has an empty last
        /// line.
        /// </summary>
        public int LineCount => _lineEndIndices.Length + 1;

        public string GetLine(int line) => SourceCode.Substring(GetLineStartIndex(line), GetLineLength(line));

        public static string[] SplitToLines(string text) => NewLineRe.Split(text);

        public string GetText(CodePosition start, CodePosition end)
        {
            var startIndex = GetSourceCodeIndex(start);
            var endIndex = GetSourceCodeIndex(end);
            return SourceCode.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Reports the text's own convention from its first break, and falls back to the platform's
        /// when the text has a single line.
        /// </summary>
        public string GetNewLineText() => _lineEndIndices.Length == 0
            ? Environment.NewLine
            : SourceCode.Substring(_lineEndIndices[0], _lineEndIndicesIncludingLineBreak[0] - _lineEndIndices[0]);

        /// <summary>
        /// True when only whitespace follows the column on its line.
        /// </summary>
        public bool IsAtLineEnd(CodePosition position) =>
            GetLine(position.Line).TrimEnd().Length <= position.Column;

        public bool IsAtLineStart(CodePosition position)
        {
            var line = GetLine(position.Line);
            return line.Length - line.TrimStart().Length >= position.Column;
        }

        public string GetIndent(CodePosition position)
        {
            var line = GetLine(position.Line);
            return line.Substring(0, line.Length - line.TrimStart().Length);
        }

        public static bool IsInlineWhitespace(char c) =>
            c == ' ' || c == '\t';

        public static bool IsNewLine(char c) =>
            c == '\r' || c == '\n';

        /// <summary>
        /// Grows the span one character at a time while the predicate accepts the character just
        /// outside it, stopping at the text bounds. A null predicate leaves that side as it is, and
        /// an unchanged span comes back as the same instance.
        /// </summary>
        public CodeSpan ExtendSpan(CodeSpan codeSpan, Func<char, bool> extendStart, Func<char, bool> extendEnd)
        {
            var codeStartIndex = GetSourceCodeIndex(codeSpan.Start);
            var codeEndIndex = GetSourceCodeIndex(codeSpan.End);
            var endIndex = codeEndIndex;
            var startIndex = codeStartIndex;

            if (extendStart != null)
            {
                for (; startIndex > 0 && extendStart(SourceCode[startIndex - 1]); startIndex--)
                {
                }
            }

            if (extendEnd != null)
            {
                for (; endIndex < SourceCode.Length && extendEnd(SourceCode[endIndex]); endIndex++)
                {
                }
            }

            return startIndex == codeStartIndex && endIndex == codeEndIndex
                ? codeSpan
                : new CodeSpan(this, startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// The start cannot pass the original end, and the end cannot pass the new start, so the
        /// result may be empty but never has a negative length.
        /// </summary>
        public CodeSpan ShrinkSpan(CodeSpan codeSpan, Func<char, bool> shrinkStart, Func<char, bool> shrinkEnd)
        {
            var codeStartIndex = GetSourceCodeIndex(codeSpan.Start);
            var codeEndIndex = GetSourceCodeIndex(codeSpan.End);
            var endIndex = codeEndIndex;
            var startIndex = codeStartIndex;

            if (shrinkStart != null)
            {
                for (; startIndex < codeEndIndex && shrinkStart(SourceCode[startIndex]); startIndex++)
                {
                }
            }

            if (shrinkEnd != null)
            {
                for (; endIndex > startIndex && shrinkEnd(SourceCode[endIndex - 1]); endIndex--)
                {
                }
            }

            return startIndex == codeStartIndex && endIndex == codeEndIndex
                ? codeSpan
                : new CodeSpan(this, startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// startIndex is relative to the span's start: for a span at offset 10, startIndex 2 and
        /// length 3 give offsets 12 to 15.
        /// </summary>
        public CodeSpan GetInnerSpan(CodeSpan codeSpan, int startIndex, int length)
        {
            if (startIndex + length > codeSpan.Length)
                throw new ArgumentException("The requested inner span is exceeds the bounds of the span.");

            var innerSpanStartIndex = GetSourceCodeIndex(codeSpan.Start) + startIndex;
            return new CodeSpan(this, innerSpanStartIndex, length);
        }

        private readonly int[] _lineEndIndices;
        private readonly int[] _lineEndIndicesIncludingLineBreak;

        private static readonly Regex NewLineRe = new Regex(@"\r?\n");
        public string SourceCode { get; }
    }
}
