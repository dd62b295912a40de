/*
 * Sets the console foreground color for the life of a using block, and Dispose restores the color
 * that was active at construction.
 */
using System;

namespace BelroDor.AzureDevOps.Utils
{
    public class ConsoleColorizer : IDisposable
    {
        private readonly ConsoleColor _savedColor;
        public ConsoleColorizer(ConsoleColor color)
        {
            _savedColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
        }

        public void Dispose()
        {
            Console.ForegroundColor = _savedColor;
        }
    }
}
