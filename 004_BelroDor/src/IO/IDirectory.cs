/*
 * Abstraction over directory operations that links back to its owning file system, so code can be
 * tested without touching real disks.
 */
using System.IO;

namespace BelroDor.IO
{
    public interface IDirectory : IFileSystemEntity
    {
        IDirectoryInfo CreateDirectory(string path);
        void Delete(string path, bool recursive);
        bool Exists(string path);
        string GetCurrentDirectory();

        System.Collections.Generic.IEnumerable<string> EnumerateFiles(string path, string searchPattern,
            SearchOption searchOption);
    }
}
