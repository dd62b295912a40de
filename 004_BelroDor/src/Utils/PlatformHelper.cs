using System.Runtime.InteropServices;

namespace BelroDor.Utils
{
    public static class PlatformHelper
    {
        public static bool IsRunningOnWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Turns both '/' and '\' into the directory separator of the running platform.
        /// </summary>
        public static string NormalizeDirectorySeparators(string path) =>
            path?.Replace('\\', System.IO.Path.DirectorySeparatorChar).Replace('/', System.IO.Path.DirectorySeparatorChar);
    }
}
