/*
 * File entry that exposes its containing directory.
 */
namespace BelroDor.IO;

public interface IFileInfo : IFileSystemInfo
{
    IDirectoryInfo Directory { get; }
}
