/*
 * A span of a CodeFile given by two positions, by a position and a length, or by an offset and a
 * length; each constructor copies the covered text when built, so Length counts that captured
 * text, not later content.
 */
using System.Diagnostics;

namespace BelroDor.Utils.Code
{
    /// <summary>
    /// Text is captured from the source when the span is built; End is exclusive.
    /// </summary>
    [DebuggerDisplay("{Start}-{End}[{Text}]")]
    public class CodeSpan
    {
        public CodePosition Start { get; }
        public CodePosition End { get; }
        public string Text { get; }
        public int Length => Text.Length;

        public CodeSpan(CodeFile codeFile, CodePosition start, CodePosition end)
        {
            Start = start;
            End = end;
            Text = codeFile.GetText(start, end);
        }

        /// <summary>
        /// Converts the position to an offset and reuses the offset constructor.
        /// </summary>
        public CodeSpan(CodeFile codeFile, CodePosition start, int length)
            : this(codeFile, codeFile.GetSourceCodeIndex(start), length)
        {
        }

        public CodeSpan(CodeFile codeFile, int startIndex, int length)
        {
            Start = codeFile.GetPosition(startIndex);
            End = codeFile.GetPosition(startIndex + length);
            Text = codeFile.SourceCode.Substring(startIndex, length);
        }
    }
}
