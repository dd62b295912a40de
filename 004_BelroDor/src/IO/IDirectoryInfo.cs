/*
 * Directory entry that can walk to its parent, enumerate its contents, and convert to a
 * DirectoryInfoBase for use with Microsoft.Extensions.FileSystemGlobbing.
 */
using System.IO;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace BelroDor.IO;

public interface IDirectoryInfo : IFileSystemInfo
{
    IDirectoryInfo Parent { get; }

    System.Collections.Generic.IEnumerable<IFileSystemInfo> EnumerateFileSystemInfos(string searchPattern,
        SearchOption searchOption);

    IDirectoryInfo[] GetDirectories(string searchPattern, SearchOption searchOption);
    DirectoryInfoBase GetGlobDirectoryInfo();
}
