/*
 * Console front end for prompts. Reads stop the optional summary timer while waiting on the user.
 * Output is delegated to a trace listener, which is the plain console listener when none is
 * supplied. ReadLine quietly returns null in a non-interactive session, but ReadKey throws
 * UserInteractiveSessionRequiredException.
 */
using System;

namespace BelroDor.AzureDevOps.Tracing
{
    public class InteractiveConsole : IConsole
    {
        private readonly SummaryAggregator _summaryAggregator;
        /// <summary>
        /// Ensures the Ctrl+C handler is attached only once, on the first ReadLine, however many
        /// prompts follow.
        /// </summary>
        private bool _cancellationInitialized = false;
        private readonly ITraceListener _traceListener;

        public InteractiveConsole(ITraceListener traceListener = null, SummaryAggregator summaryAggregator = null)
        {
            _summaryAggregator = summaryAggregator;
            _traceListener = traceListener ?? new ConsoleTraceListener();
        }

        public bool UserInteractive => Environment.UserInteractive;

        public string ReadLine()
        {
            if (!UserInteractive)
                return null;

            if (!_cancellationInitialized)
            {
                // The handler only prints a blank line and "Cancelled." in error highlight. It
                // leaves Cancel unset, so the process still ends as usual.
                Console.CancelKeyPress += (a, c) =>
                {
                    _traceListener.WriteLine();
                    _traceListener.WriteLine("Cancelled.", highlight: TraceHighlight.Error);
                };
                _cancellationInitialized = true;
            }

            // PauseTimer keeps waiting time out of the summary timings. With no aggregator the
            // expression is null, which a using statement accepts.
            using (_summaryAggregator?.PauseTimer())
            {
                return Console.ReadLine();
            }
        }

        public char ReadKey()
        {
            if (!UserInteractive)
                throw HandleNonInteractiveConsole();

            try
            {
                using (_summaryAggregator?.PauseTimer())
                {
                    // Passing true stops the key from being echoed. Console.ReadKey throws
                    // InvalidOperationException when input is redirected, which is caught below.
                    var k = Console.ReadKey(true);
                    return k.KeyChar;
                }
            }
            catch (InvalidOperationException)
            {
                throw HandleNonInteractiveConsole();
            }
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers can write "throw" and the
        /// compiler sees that the method does not continue. The blank line ends any prompt left on
        /// the current line.
        /// </summary>
        private Exception HandleNonInteractiveConsole()
        {
            _traceListener.WriteLine();
            return new UserInteractiveSessionRequiredException();
        }

        public void WriteLine(string message = "", TraceHighlight highlight = TraceHighlight.Normal, int indent = 0, bool newLine = true, int? firstLineIndent = null)
        {
            // The listener takes indent before highlight, so the arguments are reordered here.
            _traceListener.WriteLine(message, indent, highlight, newLine, firstLineIndent);
        }
    }
}
