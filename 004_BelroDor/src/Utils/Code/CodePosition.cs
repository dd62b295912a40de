using System.Diagnostics;

namespace BelroDor.Utils.Code
{
    /// <summary>
    /// Line and column are zero-based, as CodeFile counts them.
    /// </summary>
    [DebuggerDisplay("{Line}:{Column}")]
    public readonly struct CodePosition
    {
        public int Line { get; }
        public int Column { get; }

        public CodePosition(int line, int column)
        {
            Line = line;
            Column = column;
        }
    }
}
