/*
 * Immutable pair of a zero-based line and a Colon offset from that line's start, as CodeFile reads
 * them.
 */
using System.Diagnostics;

namespace BelroDor.AzureDevOps.Utils.Code
{
    [DebuggerDisplay("{Line}:{Colon}")]
    public readonly struct CodePosition
    {
        public int Line { get; }
        public int Colon { get; }

        public CodePosition(int line, int colon)
        {
            Line = line;
            Colon = colon;
        }
    }
}
