/*
 * Wraps real System.IO directory and file info objects behind the program's IDirectoryInfo and
 * IFileInfo interfaces. Every wrapper they produce, whether a parent, a containing directory or an
 * enumerated entry, carries the same IFileSystem it was made with. Each navigating property builds
 * a new wrapper on each access, so two reads of Parent give two distinct objects.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace BelroDor.IO.Wrappers
{
    /// <summary>
    /// A real directory, through <see cref="System.IO.DirectoryInfo"/>.
    /// </summary>
    public class DirectoryInfoWrapper : IDirectoryInfo
    {
        private readonly System.IO.DirectoryInfo _directoryInfo;

        public DirectoryInfoWrapper(System.IO.DirectoryInfo directoryInfo, IFileSystem fileSystem)
        {
            _directoryInfo = directoryInfo;
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }
        public string FullName => _directoryInfo.FullName;
        public string Name => _directoryInfo.Name;
        public bool Exists => _directoryInfo.Exists;
        /// <summary>
        /// A root directory has no parent, so the null from System.IO is passed on instead of being
        /// wrapped.
        /// </summary>
        public IDirectoryInfo Parent => _directoryInfo.Parent == null ? null : new DirectoryInfoWrapper(_directoryInfo.Parent, FileSystem);

        /// <summary>
        /// Entries are sorted by their runtime type: directories become directory wrappers and
        /// every other entry is cast to FileInfo.
        /// </summary>
        public IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern, SearchOption searchOption) =>
            _directoryInfo.EnumerateFileSystemInfos(searchPattern, searchOption)
                .Select(i => i is System.IO.DirectoryInfo d
                    ? (IFileSystemInfo)new DirectoryInfoWrapper(d, FileSystem)
                    : new FileInfoWrapper((System.IO.FileInfo)i, FileSystem));

        public IDirectoryInfo[] GetDirectories(string searchPattern, SearchOption searchOption) =>
            _directoryInfo.GetDirectories(searchPattern, searchOption).Select(d => (IDirectoryInfo)new DirectoryInfoWrapper(d, FileSystem)).ToArray();

        /// <summary>
        /// Fully qualified because the globbing library has its own DirectoryInfoWrapper; it lets
        /// glob matching walk this same directory.
        /// </summary>
        public DirectoryInfoBase GetGlobDirectoryInfo() => new Microsoft.Extensions.FileSystemGlobbing.Abstractions.DirectoryInfoWrapper(_directoryInfo);
    }

    /// <summary>
    /// A real file, through <see cref="System.IO.FileInfo"/>.
    /// </summary>
    public class FileInfoWrapper : IFileInfo
    {
        private readonly System.IO.FileInfo _fileInfo;

        public FileInfoWrapper(System.IO.FileInfo fileInfo, IFileSystem fileSystem)
        {
            _fileInfo = fileInfo;
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }
        public string FullName => _fileInfo.FullName;
        public string Name => _fileInfo.Name;
        public bool Exists => _fileInfo.Exists;
        public IDirectoryInfo Directory => _fileInfo.Directory == null ? null : new DirectoryInfoWrapper(_fileInfo.Directory, FileSystem);
    }
}
