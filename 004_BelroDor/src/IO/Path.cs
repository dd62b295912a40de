/*
 * Exposes System.IO.Path through the IPath interface, and adds static helpers that delegate to the
 * same framework methods. The instance members serve code that holds an IFileSystem. The static
 * members are called directly by other IO classes such as GlobMatcher.
 * SanitizeDirectorySeparatorChar is the only member with logic of its own: it turns both slash
 * kinds into the platform separator.
 */
using System.Text.RegularExpressions;

namespace BelroDor.IO
{
    public class Path : IPath
    {
        public Path(FileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        /// <summary>
        /// Kept only as a back-reference; no member here reads it.
        /// </summary>
        public IFileSystem FileSystem { get; }

        /// <summary>
        /// Relative input resolves against the process's current working directory.
        /// </summary>
        public string GetFullPath(string path)
        {
            return System.IO.Path.GetFullPath(path);
        }

        public string GetTempPath()
        {
            return System.IO.Path.GetTempPath();
        }

        public string GetTempFileName()
        {
            // The framework call creates an empty file on disk as well as returning its name.
            return System.IO.Path.GetTempFileName();
        }

        public static string Combine(params string[] paths)
        {
            return System.IO.Path.Combine(paths);
        }

        public static string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }

        public static string Combine(string path1, string path2, string path3)
        {
            return System.IO.Path.Combine(path1, path2, path3);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string GetRandomFileName()
        {
            return System.IO.Path.GetRandomFileName();
        }

        public static string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }

        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        public static char DirectorySeparatorChar => System.IO.Path.DirectorySeparatorChar;

        public static char AltDirectorySeparatorChar => System.IO.Path.AltDirectorySeparatorChar;
        
        /// <summary>
        /// Matches a single backslash or forward slash.
        /// </summary>
        private static readonly Regex PathSanitizerRe = new Regex(@"[\\\/]");

        /// <summary>
        /// Every slash of either kind becomes the platform separator. For example, "a\b/c" becomes
        /// "a/b/c" on Unix.
        /// </summary>
        public static string SanitizeDirectorySeparatorChar(string path)
        {
            return PathSanitizerRe.Replace(path, DirectorySeparatorChar.ToString());
        }

        public static bool IsPathRooted(string path) => System.IO.Path.IsPathRooted(path);
    }
}
