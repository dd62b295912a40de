using System;
using System.Linq;
using System.Text;
using BelroDor.MTM.Interfaces.EventTracking;
using CommandLine;

namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// Runs a console command: parses the options, prints help and errors, and returns the exit code
    /// (0 done, 100 invalid options or an expected error, 90 an unexpected error; the command's own
    /// result otherwise).
    /// </summary>
    public static class ConsoleUtils
    {
        public const int ConfigurationErrorExitCode = 100;
        public const int UnhandledErrorExitCode = 90;

        public interface IConsoleOptions
        {
            bool Verbose { get; }
        }

        public static int ConsoleMain<T>(string[] args, Func<T, int> mainAction) where T : IConsoleOptions
        {
            // A new parser each time, so that help and errors go to the current error writer.
            using var parser = new Parser(settings => settings.HelpWriter = Console.Error);
            return parser.ParseArguments<T>(args).MapResult(options =>
            {
                try
                {
                    return mainAction(options);
                }
                catch (Exception exception)
                {
                    var ex = FlattenAggregateException(exception);
                    bool isNormal = EventTracker.IsNormalError(ex);
                    Console.Error.WriteLine("ERROR: " + ex.Message);
                    if (ex.InnerException != null)
                        Console.Error.WriteLine(GetErrorMessageChain(ex.InnerException));
                    if (options.Verbose || !isNormal)
                        Console.Error.WriteLine(exception);
                    return isNormal ? ConfigurationErrorExitCode : UnhandledErrorExitCode;
                }
            },
            // --help and --version are errors to the parser, but not to the user.
            errors => errors.All(e => e.Tag == ErrorType.HelpRequestedError || e.Tag == ErrorType.VersionRequestedError) ? 0 : ConfigurationErrorExitCode);
        }

        /// <summary>
        /// Unwraps an AggregateException only when it flattens to exactly one inner exception.
        /// </summary>
        public static Exception FlattenAggregateException(this Exception exception)
        {
            if (exception is AggregateException aggregateException && aggregateException.Flatten().InnerExceptions is var innerExceptions
                                                                   && innerExceptions.Count == 1)
                return innerExceptions[0];
            return exception;
        }

        /// <summary>
        /// Lists each exception message down the inner chain, one per line with a four-space indent.
        /// </summary>
        public static string GetErrorMessageChain(Exception ex)
        {
            var result = new StringBuilder();
            for (; ex != null; ex = ex.InnerException)
            {
                result.Append("    ");
                result.AppendLine(ex.Message);
            }
            return result.ToString();
        }
    }
}
