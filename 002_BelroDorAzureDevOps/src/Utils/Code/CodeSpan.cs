/*
 * Range between two CodeFile positions, with a copy of its text taken at construction. Length is
 * the length of that text, which equals the index distance from Start to End.
 */
using System.Diagnostics;

namespace BelroDor.AzureDevOps.Utils.Code
{
    [DebuggerDisplay("{Start}-{End}[{Text}]")]
    public class CodeSpan
    {
        public CodePosition Start { get; }
        public CodePosition End { get; }
        public string Text { get; }

        public int StartLine
        {
            get { return Start.Line; }
        }

        public int StartColon
        {
            get { return Start.Colon; }
        }

        public int EndLine
        {
            get { return End.Line; }
        }

        public int EndColon
        {
            get { return End.Colon; }
        }

        public int Length
        {
            get { return Text.Length; }
        }

        public string[] GetTextLines()
        {
            return CodeFile.SplitToLines(Text);
        }

        public CodeSpan(CodeFile codeFile, CodePosition start, CodePosition end)
        {
            Start = start;
            End = end;
            // End must not come before Start.
            Text = codeFile.GetText(start, end);
        }

        /// <summary>
        /// End is found by index arithmetic, so a span may cross line breaks. Start (0, 0) with
        /// length 5 over "ab\r\ncd" ends at (1, 1).
        /// </summary>
        public CodeSpan(CodeFile codeFile, CodePosition start, int length)
        {
            Start = start;
            var startIndex = codeFile.GetSourceCodeIndex(start);
            var endIndex = startIndex + length;
            End = codeFile.GetPosition(endIndex);
            Text = codeFile.SourceCode.Substring(startIndex, length);
        }

        /// <summary>
        /// Both ends come from flat indices, and start plus length must stay within the source
        /// text.
        /// </summary>
        public CodeSpan(CodeFile codeFile, int startIndex, int length)
        {
            Start = codeFile.GetPosition(startIndex);
            var endIndex = startIndex + length;
            End = codeFile.GetPosition(endIndex);
            Text = codeFile.SourceCode.Substring(startIndex, length);
        }
    }
}
