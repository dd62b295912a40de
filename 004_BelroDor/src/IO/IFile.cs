/*
 * Abstraction over file operations such as existence checks, reading, writing, appending, opening
 * streams and reading attributes. Each method takes the path on every call instead of holding an
 * open handle, and the text writes take an explicit Encoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BelroDor.IO
{
    public interface IFile : IFileSystemEntity
    {
        bool Exists(string path);
        void Delete(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string contents, Encoding encoding);
        Stream OpenRead(string path);
        Stream OpenWrite(string path);
        /// <summary>
        /// This overload exposes mode, access and share as System.IO defines them; the streams that
        /// the open and create methods return belong to the caller to dispose.
        /// </summary>
        Stream Open(string path, FileMode mode, FileAccess access, FileShare share);
        Stream Create(string path);
        FileAttributes GetAttributes(string path);
        byte[] ReadAllBytes(string path);
        string[] ReadAllLines(string path);
        void AppendAllLines(string path, IEnumerable<string> contents, Encoding encoding);
        void AppendAllText(string path, string contents, Encoding encoding);
    }
}
