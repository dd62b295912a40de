/*
 * Creates FileInfo-backed file wrappers for a path, each bound to the file system this factory was
 * built with.
 */
using System.IO;

namespace BelroDor.IO.Wrappers
{
    public class FileInfoFactory : IFileInfoFactory
    {
        public FileInfoFactory(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }

        public IFileInfo New(string path)
        {
            return new FileInfoWrapper(new FileInfo(path), FileSystem);
        }
    }
}
