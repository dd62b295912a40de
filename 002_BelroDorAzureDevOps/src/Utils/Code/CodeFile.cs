/*
 * Holds source text and translates between flat character indices and zero-based Line and Colon
 * positions. It does this with two arrays of line-break offsets built once in the constructor, and
 * both "\n" and "\r\n" count as breaks. Line lookups return text up to the line's break. Helper
 * methods test whether a position has only whitespace before or after it on its line.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace BelroDor.AzureDevOps.Utils.Code
{
    public class CodeFile
    {
        public string SourceCode { get; }

        /// <summary>
        /// The break count plus one, so empty text has one line and text ending in a break ends
        /// with an empty line.
        /// </summary>
        public int LineCount
        {
            get { return _lineEndIndices.Length + 1; }
        }

        private static readonly Regex NewLineRe = new Regex(@"\r?\n");

        /// <summary>
        /// For "ab\r\ncd\nx" this holds [2, 6], where each break starts. The next array holds [4,
        /// 7], where each following line starts.
        /// </summary>
        private readonly int[] _lineEndIndices;
        private readonly int[] _lineEndIndicesIncludingLineBreak;

        public CodeFile(string sourceCode)
        {
            SourceCode = sourceCode;

            var newLineMatches = NewLineRe.Matches(sourceCode);

            _lineEndIndices = newLineMatches.OfType<Match>()
                .Select(m => m.Index)
                .ToArray();

            _lineEndIndicesIncludingLineBreak = newLineMatches.OfType<Match>()
                .Select(m => m.Index + m.Length)
                .ToArray();
        }

        /// <summary>
        /// Line and Colon are zero-based. Position (1, 1) in that text gives 4 + 1 = 5, which is
        /// the 'd'.
        /// </summary>
        public int GetSourceCodeIndex(CodePosition position)
        {
            return GetLineStartIndex(position.Line) + position.Colon;
        }

        public CodePosition GetPosition(int index)
        {
            // Searches the line starts. An exact hit at slot n means the index begins line n + 1.
            // A miss gives ~n, the count of starts below the index. Index 5 misses with ~n = 1,
            // giving (1, 1), while index 4 hits slot 0, giving (1, 0).
            var n = System.Array.BinarySearch(_lineEndIndicesIncludingLineBreak, index);
            var line = (n < 0 ? ~n : n + 1);
            return new CodePosition(line, index - GetLineStartIndex(line));
        }

        public CodePosition GetLineEndPosition(int line, bool includingLineBreak = false)
        {
            var lineLength = includingLineBreak ? GetLineLengthIncludingLineBreak(line) : GetLineLength(line);
            return new CodePosition(line, lineLength);
        }

        private int GetLineStartIndex(int line)
        {
            if (line <= 0)
                return 0;
            return _lineEndIndicesIncludingLineBreak[line - 1];
        }

        private int GetLineEndIndex(int line)
        {
            // The last line, and any line number beyond it, ends at the end of the text.
            if (line >= _lineEndIndices.Length)
                return SourceCode.Length;

            return _lineEndIndices[line];
        }

        private int GetLineLength(int line)
        {
            return GetLineEndIndex(line) - GetLineStartIndex(line);
        }

        private int GetLineEndIndexIncludingLineBreak(int line)
        {
            if (line >= _lineEndIndicesIncludingLineBreak.Length)
                return SourceCode.Length;

            return _lineEndIndicesIncludingLineBreak[line];
        }

        private int GetLineLengthIncludingLineBreak(int line)
        {
            return GetLineEndIndexIncludingLineBreak(line) - GetLineStartIndex(line);
        }

        public string GetLine(int line)
        {
            return SourceCode.Substring(GetLineStartIndex(line), GetLineLength(line));
        }

        public static string[] SplitToLines(string text)
        {
            return NewLineRe.Split(text);
        }

        public string GetText(CodePosition start, CodePosition end)
        {
            var sourceStart = GetSourceCodeIndex(start);
            var sourceEnd = GetSourceCodeIndex(end);

            return SourceCode.Substring(sourceStart, sourceEnd - sourceStart);
        }

        /// <summary>
        /// Returns the text of the first break found, so edits keep the file's own line-break
        /// style. With no break it falls back to Environment.NewLine.
        /// </summary>
        public string GetNewLineText()
        {
            if (_lineEndIndices.Length == 0)
                return System.Environment.NewLine;

            return SourceCode.Substring(_lineEndIndices[0], _lineEndIndicesIncludingLineBreak[0] - _lineEndIndices[0]);
        }

        public bool IsAtLineEnd(CodePosition position)
        {
            // True when only whitespace follows Colon, for example "ab  " with Colon 2.
            return GetLine(position.Line).TrimEnd().Length <= position.Colon;
        }

        public bool IsAtLineStart(CodePosition position)
        {
            var line = GetLine(position.Line);
            return line.Length - line.TrimStart().Length >= position.Colon;
        }

        public string GetIndent(CodePosition position)
        {
            var line = GetLine(position.Line);
            // Returns the line's leading whitespace, whatever the Colon is.
            return line.Substring(0, line.Length - line.TrimStart().Length);
        }

        public CodeSpan ExtendEndWithInlineWhitespaces(CodeSpan codeSpan)
        {
            var startIndex = GetSourceCodeIndex(codeSpan.Start);
            var endIndex = GetSourceCodeIndex(codeSpan.End);
            var modifiedEndIndex = endIndex;
            // Skips only spaces and tabs, never line breaks. If nothing is skipped, the same span
            // instance is returned.
            while (modifiedEndIndex < SourceCode.Length && IsInlineWhitespace(SourceCode[modifiedEndIndex]))
                modifiedEndIndex++;

            if (modifiedEndIndex == endIndex)
                return codeSpan;
            return new CodeSpan(this, startIndex, modifiedEndIndex - startIndex);
        }

        private bool IsInlineWhitespace(char c)
        {
            return c == ' ' || c == '\t';
        }
    }
}
