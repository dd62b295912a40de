/*
 * Reads a secret from the console and returns the typed text, echoing one mask character per typed
 * character and honouring backspace. ESC, or the end of redirected input, cancels with
 * OperationCanceledException. The parameterless overload masks with '*'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelroDor.MTM.CLI
{
    internal static class ConsolePasswordHelper
    {
        public static string ReadPassword(char mask)
        {
            // Redirected input has no keys to read and nothing to hide: the line is read as it is,
            // and its end cancels as ESC does.
            if (Console.IsInputRedirected)
            {
                var line = Console.ReadLine();
                Console.WriteLine();
                return line ?? throw new OperationCanceledException();
            }

            const int BACKSPACE = 8;
            const int DEL = 127;
            // KeyChar is 0 for keys that carry no character, such as the arrows, so those keys
            // erase the last character just as backspace and DEL do.
            int[] NAVIGATION_KEYS = { 0, BACKSPACE, DEL };

            int[] END_KEYS = { '\r', '\n' };
            var pass = new Stack<char>();
            char chKey;

            while (!END_KEYS.Contains(chKey = Console.ReadKey(intercept: true).KeyChar))
            {
                if (chKey == 27 /* ESC*/)
                {
                    Console.WriteLine();
                    throw new OperationCanceledException();
                }

                if (NAVIGATION_KEYS.Contains(chKey))
                {
                    if (pass.Count > 0)
                    {
                        // Moves the cursor back, blanks the last mask and moves back again.
                        Console.Write("\b \b");
                        pass.Pop();
                    }
                }
                else if (chKey >= (int)' ')
                {
                    pass.Push(chKey);
                    Console.Write(mask);
                }
            }

            Console.WriteLine();

            // A stack enumerates newest first, so it is reversed to restore typing order.
            return new string(pass.Reverse().ToArray());
        }

        public static string ReadPassword()
        {
            return ReadPassword('*');
        }
    }
}
