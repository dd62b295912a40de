/*
 * Forwards each file operation unchanged to System.IO.File, so relative paths resolve against the
 * process's current directory and any I/O exception reaches the caller. Streams returned here
 * belong to the caller, who must dispose them.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelroDor.IO.Wrappers
{
    /// <summary>
    /// The real file system's files, through <see cref="System.IO.File"/>.
    /// </summary>
    public class FileWrapper : IFile
    {
        public FileWrapper(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        public IFileSystem FileSystem { get; }

        public bool Exists(string path) => File.Exists(path);
        public void Delete(string path) => File.Delete(path);
        public string ReadAllText(string path) => File.ReadAllText(path);
        public void WriteAllText(string path, string contents, Encoding encoding) => File.WriteAllText(path, contents, encoding);
        public Stream OpenRead(string path) => File.OpenRead(path);
        /// <summary>
        /// File.OpenWrite opens an existing file without truncating it, so writing fewer bytes than
        /// it holds leaves the old bytes at the end; Create truncates.
        /// </summary>
        public Stream OpenWrite(string path) => File.OpenWrite(path);
        public Stream Open(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);
        public Stream Create(string path) => File.Create(path);
        public FileAttributes GetAttributes(string path) => File.GetAttributes(path);
        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
        public string[] ReadAllLines(string path) => File.ReadAllLines(path);
        public void AppendAllLines(string path, IEnumerable<string> contents, Encoding encoding) => File.AppendAllLines(path, contents, encoding);
        public void AppendAllText(string path, string contents, Encoding encoding) => File.AppendAllText(path, contents, encoding);
    }
}
