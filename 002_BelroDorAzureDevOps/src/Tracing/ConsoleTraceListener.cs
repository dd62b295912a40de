/*
 * Writes trace messages to the console and, when a log file is configured, appends them to that
 * file. WriteLine first indents the message and adds an optional timestamp. It then sends the full
 * text to the log, cuts very long text, and writes it to the console, colored by highlight and
 * wrapped at the window width on separator characters. The log file is emptied on its first write
 * and turned off after the first write failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tracing
{
    public class ConsoleTraceListener : ITraceListener
    {
        private const char INDENTATION_CHAR = ' ';
        private const int INDENTATION_SIZE = 2;

        /// <summary>
        /// Wrap width is the window width minus one, but at least 80, so a 60-column window gives
        /// 80. It is int.MaxValue when the session is not interactive or output is redirected,
        /// which turns wrapping off.
        /// </summary>
        private readonly int _maxWidth;
        private readonly BelroDorConfiguration _configuration;
        /// <summary>
        /// Null means no logging. It is set to null after a write failure so that later calls skip
        /// the file.
        /// </summary>
        private string _logFile;
        private bool _logInitialized;

        public ConsoleTraceListener(BelroDorConfiguration configuration = null)
        {
            _configuration = configuration;

            try
            {
                _maxWidth = Environment.UserInteractive && !Console.IsOutputRedirected ? Math.Max(80, Console.WindowWidth - 1) : int.MaxValue;
            }
            catch (Exception)
            {
                //Environment may throw; see https://msdn.microsoft.com/en-us/library/z2cx9s6k(v=vs.71).aspx
                _maxWidth = int.MaxValue;
            }

            _logFile = configuration?.ToolSettings.LogFile;
        }

        public void WriteLine(string message, int indent = 0, TraceHighlight highlight = TraceHighlight.Normal, bool newLine = true, int? firstLineIndent = null, TimeSpan? timestamp = null)
        {
            message = Indent(message, indent, firstLineIndent);
            if (timestamp != null)
                message = string.Format("{0:c} {1}", timestamp, message);

            WriteToLogFile(message, newLine);

            // The log has already received the full text. Only the console copy is cut: a
            // 50,000-character message keeps its first 10,240 characters plus a note quoting the
            // size 50,000.
            if (message.Length > 10 * 1024)
            {
                message = message.Substring(0, 10 * 1024) + string.Format("... [request body truncated, use log file (--log) to see the full message (size {0:N0})]", message.Length);
            }

            WriteToConsole(message, indent, highlight, newLine);
        }

        protected virtual void WriteToConsole(string message, int indent, TraceHighlight highlight, bool newLine)
        {
            if (highlight != TraceHighlight.Normal)
            {
                WriteLineWithColor(message, GetColor(highlight), newLine, indent);
                return;
            }
            Write(message, newLine, indent);
        }

        protected virtual void WriteToLogFile(string message, bool newLine)
        {
            if (_logFile != null)
            {
                lock(this)
                {
                    var textToWrite = message + (newLine ? Environment.NewLine : "");
                    try
                    {
                        if (!_logInitialized)
                        {
                            _logInitialized = true;
                            // Empties any existing file on the first write, so each listener
                            // starts a fresh log.
                            File.WriteAllText(_logFile, string.Empty, Encoding.UTF8);
                        }

                        File.AppendAllText(_logFile, textToWrite, Encoding.UTF8);
                    }
                    catch (Exception e)
                    {
                        // The path is cleared before the warning so the warning's own WriteLine
                        // does not try the file again. The configuration's path is cleared as
                        // well.
                        _logFile = null;
                        if (_configuration != null)
                            _configuration.ToolSettings.LogFile = null;
                        WriteLine("Unable to write to the log file. " + e.Message, 0, TraceHighlight.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Each indent level is two spaces, and firstLineIndent adds levels to the first line only.
        /// With indent 1 and firstLineIndent 2, the first line gets six spaces and later lines get
        /// two. Indent 0 with no firstLineIndent returns the text unchanged.
        /// </summary>
        private string Indent(string message, int indent, int? firstLineIndent = null)
        {
            if (indent > 0 || firstLineIndent != null)
                return Indent(message, new string(' ', INDENTATION_SIZE * indent), firstLineIndent != null ? new string(' ', INDENTATION_SIZE * (indent + firstLineIndent.Value)) : null);

            return message;
        }

        private string Indent(string text, string indent, string firstLineIndent)
        {
            // A trailing line break is removed before indenting and then restored, so no indent is
            // left dangling after the final break.
            if (text.EndsWith(Environment.NewLine))
                return Indent(text.Remove(text.Length - Environment.NewLine.Length), indent, firstLineIndent) + Environment.NewLine;

            return (firstLineIndent ?? indent) + text.Replace(Environment.NewLine, Environment.NewLine + indent);
        }

        /// <summary>
        /// Scans from _maxWidth - 1 down to _maxWidth / 2 for a Unicode separator, so a break never
        /// falls in the first half of the line. With width 80 it checks positions 79 down to 40 and
        /// returns -1 if none is found.
        /// </summary>
        private int GetLastWrapIndex(string message)
        {
            for (int i = _maxWidth - 1; i >= _maxWidth / 2; i--)
            {
                if (char.IsSeparator(message, i))
                {
                    return i;
                }
            }
            return -1;
        }

        private void Write(string message, bool newLine, int indent)
        {
            if (message.Length <= _maxWidth)
            {
                WriteSingle(message, newLine);
                return;
            }

            // Each line is written and wrapped separately, and only the last line keeps the
            // caller's newLine choice.
            if (message.Contains(Environment.NewLine))
            {
                var lines = message.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (var line in lines.Take(lines.Length - 1))
                    Write(line, true, indent);

                Write(lines.Last(), newLine, indent);
                return;
            }


            while (message.TrimEnd().Length > _maxWidth)
            {
                // A separator exactly at _maxWidth allows a full-width line. Otherwise the break
                // goes after the last separator, and if there is none the text is cut hard at
                // _maxWidth. With width 80 and the last space at 72, 73 characters are written,
                // including that space.
                var wrapIndex = char.IsSeparator(message, _maxWidth) ? _maxWidth - 1 : GetLastWrapIndex(message);
                if (wrapIndex >= 0)
                {
                    wrapIndex++;
                }
                else
                {
                    wrapIndex = _maxWidth;
                }

                WriteSingle(message.Substring(0, wrapIndex), true);
                // The remainder loses its leading whitespace and gets the indent again, so wrapped
                // lines line up with the first line. Trailing whitespace alone never forces
                // another pass of the loop.
                message = Indent(message.Substring(wrapIndex).TrimStart(), indent);
            }

            WriteSingle(message, newLine);
        }

        private void WriteSingle(string message, bool newLine)
        {
            if (newLine)
                Console.WriteLine(message);
            else
                Console.Write(message);
        }

        /// <summary>
        /// Values not listed here, including Normal, map to Gray.
        /// </summary>
        private ConsoleColor GetColor(TraceHighlight highlight)
        {
            switch (highlight)
            {
                case TraceHighlight.Success:
                    return ConsoleColor.Green;
                case TraceHighlight.Skipped:
                    return ConsoleColor.Cyan;
                case TraceHighlight.Info:
                    return ConsoleColor.White;
                case TraceHighlight.Warning:
                    return ConsoleColor.Yellow;
                case TraceHighlight.Error:
                    return ConsoleColor.Red;
                case TraceHighlight.Verbose:
                    return ConsoleColor.DarkGray;
                default:
                    return ConsoleColor.Gray;
            }
        }

        private void WriteLineWithColor(string message, System.ConsoleColor color, bool newLine, int indent)
        {
            // All wrapped lines are written inside a single ConsoleColorizer scope.
            using (new ConsoleColorizer(color))
            {
                Write(message, newLine, indent);
            }
        }
    }
}
