/*
 * Reads one line from standard input, giving null when the input has no more lines.
 */
using System;

#nullable enable
namespace BelroDor.AzureDevOps.Synchronizer.Tracing
{
    public class StdInReader : IStdInReader
    {
        public string? ReadLine()
        {
            return Console.ReadLine();
        }
    }
}
