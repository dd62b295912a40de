/*
 * Path helpers tied to a file system.
 */
namespace BelroDor.IO
{
    public interface IPath : IFileSystemEntity
    {
        string GetFullPath(string path);
        string GetTempPath();
        string GetTempFileName();
    }
}
