/*
 * Root that groups the file, directory, path and glob services, together with the factories for
 * directory and file entries.
 */
namespace BelroDor.IO
{
    public interface IFileSystem
    {
        IFile File { get; }
        IDirectory Directory { get; }
        IDirectoryInfoFactory DirectoryInfo { get; }
        IFileInfoFactory FileInfo { get; }
        IPath Path { get; }
        IGlobMatcher GlobMatcher { get; }
    }
}
