/*
 * Produces IDirectoryInfo objects by wrapping a new framework DirectoryInfo for the path, paired
 * with the owning file system.
 */
using System.IO;

namespace BelroDor.IO.Wrappers
{
    public class DirectoryInfoFactory : IDirectoryInfoFactory
    {
        public DirectoryInfoFactory(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }

        public IDirectoryInfo New(string path)
        {
            return new DirectoryInfoWrapper(new DirectoryInfo(path), FileSystem);
        }
    }
}
