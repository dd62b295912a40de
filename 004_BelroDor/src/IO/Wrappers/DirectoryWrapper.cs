/*
 * Passes each directory operation straight to System.IO.Directory, so results and exceptions are
 * those of the real file system, and hands the IFileSystem given at construction on to the
 * wrappers it creates.
 */
using System.Collections.Generic;
using System.IO;

namespace BelroDor.IO.Wrappers
{
    /// <summary>
    /// The real file system's directories, through <see cref="System.IO.Directory"/>.
    /// </summary>
    public class DirectoryWrapper : IDirectory
    {
        public DirectoryWrapper(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }

        /// <summary>
        /// The new directory is wrapped with this same file system, so later calls through it stay
        /// on one IFileSystem.
        /// </summary>
        public IDirectoryInfo CreateDirectory(string path) => new DirectoryInfoWrapper(Directory.CreateDirectory(path), FileSystem);
        public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);
        public bool Exists(string path) => Directory.Exists(path);
        public string GetCurrentDirectory() => Directory.GetCurrentDirectory();

        public IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOption) =>
            Directory.EnumerateFiles(path, searchPattern, searchOption);
    }
}
