/*
 * Probes the console for window width, color support, key reading and interactivity. Exceptions
 * from the Console API become false or zero.
 */
using System;

namespace BelroDor.AzureDevOps.Tracing
{
    static class ConsoleCapabilities
    {
        /// <summary>
        /// The key-reading probe runs once, and its result is cached for the process.
        /// </summary>
        private static readonly Lazy<bool> IsReadKeySupportedProvider = new Lazy<bool>(IsReadKeySupportedInternal);

        private static int GetWindowWidthSafe()
        {
            try
            {
                return Console.WindowWidth;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// With redirected output there is no window and the width stays 0. Otherwise it returns
        /// true only when the width is positive.
        /// </summary>
        public static bool IsRunningInWindow(out int width)
        {
            width = 0;
            if (Console.IsOutputRedirected)
                return false;

            width = GetWindowWidthSafe();
            return width > 0;
        }

        public static bool IsConsoleColorSupported()
        {
            if (Console.IsOutputRedirected)
                return false;
            return true;
        }

        public static bool IsReadKeySupported()
        {
            return IsReadKeySupportedProvider.Value;
        }

        private static bool IsReadKeySupportedInternal()
        {
            try
            {
                // Reading KeyAvailable throws when no console input is available, and that becomes
                // false.
                _ = Console.KeyAvailable;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsInteractiveMode()
        {
            // Output must not be redirected, and input must either support key reading or not be
            // redirected.
            return (IsReadKeySupported() || !Console.IsInputRedirected) && !Console.IsOutputRedirected;
        }
    }
}
