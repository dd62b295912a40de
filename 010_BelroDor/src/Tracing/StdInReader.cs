/*
 * Reads one line from standard input through the console.
 */
using System;

namespace BelroDor.Tracing
{
    public class StdInReader : IStdInReader
    {
        public string ReadLine()
        {
            return Console.ReadLine();
        }
    }
}
