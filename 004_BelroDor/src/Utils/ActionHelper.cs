using System;
using System.IO;
using System.Threading;

namespace BelroDor.Utils
{
    public static class ActionHelper
    {
        /// <summary>
        /// Runs the action, trying again (after a pause) while it fails with an I/O error such as a
        /// locked file; the error of the last try is thrown.
        /// </summary>
        public static void TryAction(Action action, int tryCount, int delayMilliseconds)
        {
            for (int tryIndex = 1; ; tryIndex++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (tryIndex < tryCount)
                {
                    Thread.Sleep(delayMilliseconds);
                }
            }
        }
    }
}
