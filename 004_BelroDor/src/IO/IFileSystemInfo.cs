/*
 * Common members of file and directory entries.
 */
namespace BelroDor.IO
{
    public interface IFileSystemInfo
    {
        IFileSystem FileSystem { get; }
        string FullName { get; }
        string Name { get; }
        bool Exists { get; }
    }
}
