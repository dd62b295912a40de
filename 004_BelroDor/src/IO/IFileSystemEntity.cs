/*
 * Anything that can reach its owning file system.
 */
namespace BelroDor.IO
{
    public interface IFileSystemEntity
    {
        IFileSystem FileSystem { get; }
    }
}
