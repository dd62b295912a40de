/*
 * Answers glob questions against the file system. It uses Microsoft.Extensions.FileSystemGlobbing
 * with case-insensitive matching. Both entry points resolve the base folder to a full path first.
 * They then build a matcher whose pattern is made relative to that folder. Match tests one file,
 * and GetFiles walks the directory tree below the base folder.
 */
using System;
using System.Linq;
using Microsoft.Extensions.FileSystemGlobbing;

namespace BelroDor.IO
{
    public class GlobMatcher : IGlobMatcher
    {
        private IFileSystem _fileSystem;

        public GlobMatcher(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Only '*' and '?' mark a glob; a path with just brackets counts as plain.
        /// </summary>
        public bool IsGlob(string path)
        {
            return path.Contains("*") || path.Contains("?");
        }

        private Matcher CreateMatcher(string baseFolder, string glob)
        {
            var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
            var g = Path.SanitizeDirectorySeparatorChar(glob).StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase)
                ? glob.Substring(baseFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                : glob;

            matcher.AddInclude(g);
            return matcher;
        }

        /// <summary>
        /// Path.Combine returns filePath unchanged when it is rooted, so filePath may be absolute
        /// or relative to baseFolder.
        /// </summary>
        public bool Match(string baseFolder, string glob, string filePath)
        {
            if (_fileSystem == null)
            {
                throw new ArgumentNullException(nameof(_fileSystem));
            }

            if (baseFolder == null)
            {
                throw new ArgumentNullException(nameof(baseFolder));
            }

            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            baseFolder = _fileSystem.Path.GetFullPath(baseFolder);
            var fullFilePath = _fileSystem.Path.GetFullPath(Path.Combine(baseFolder, filePath));

            var matcher = CreateMatcher(baseFolder, glob);
            return matcher.Match(baseFolder, fullFilePath).HasMatches;
        }

        public string[] GetFiles(string baseFolder, string glob, bool returnFullPaths, bool sanitizeDirectorySeparatorChar)
        {
            if (_fileSystem == null)
            {
                throw new ArgumentNullException(nameof(_fileSystem));
            }

            if (baseFolder == null)
            {
                throw new ArgumentNullException(nameof(baseFolder));
            }

            baseFolder = _fileSystem.Path.GetFullPath(baseFolder);
            var matcher = CreateMatcher(baseFolder, glob);
            // Execute yields paths relative to baseFolder, which later steps depend on.
            var res = matcher.Execute(_fileSystem.DirectoryInfo.New(baseFolder).GetGlobDirectoryInfo());
            if (!res.HasMatches)
            {
                return Array.Empty<string>();
            }

            var filePaths = res.Files.Select(fm => fm.Path);
            if (sanitizeDirectorySeparatorChar)
            {
                // Sanitizing runs before the optional full-path step. The LINQ chain runs only at
                // ToArray.
                filePaths = filePaths.Select(Path.SanitizeDirectorySeparatorChar);
            }
            
            if (returnFullPaths)
            {
                filePaths = filePaths.Select(f => _fileSystem.Path.GetFullPath(Path.Combine(baseFolder, f)));
            }
            
            return filePaths.ToArray();
        }
    }
}
