/*
 * Bundles the real-disk implementations of the file, directory, path and glob services into one
 * object. Each wrapper receives this instance, so they can reach one another through it.
 */
using BelroDor.IO.Wrappers;

namespace BelroDor.IO
{
    public class FileSystem : IFileSystem
    {
        public static readonly FileSystem Instance = new FileSystem();
        
        public IDirectory Directory { get; }
        public IFile File { get; }
        public IDirectoryInfoFactory DirectoryInfo { get; }
        public IFileInfoFactory FileInfo { get; }
        /// <summary>
        /// Path and GlobMatcher have setters, so they can be swapped after construction, unlike the
        /// other four services.
        /// </summary>
        public IPath Path { get; set; }
        public IGlobMatcher GlobMatcher { get; set; }

        /// <summary>
        /// Wrappers receive this before construction finishes, so none should rely on the other
        /// properties inside its own constructor.
        /// </summary>
        public FileSystem()
        {
            File = new FileWrapper(this);
            Directory = new DirectoryWrapper(this);
            DirectoryInfo = new DirectoryInfoFactory(this);
            FileInfo = new FileInfoFactory(this);
            Path = new Path(this);
            GlobMatcher = new GlobMatcher(this);
        }
    }
}
