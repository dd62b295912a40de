/*
 * Text file that is read and written through the injected file system and keeps the encoding it
 * was read with, so Save writes back in the same encoding. Load and Save run their work through
 * ActionHelper.TryAction and turn failures into BelroDorException with file-specific error codes.
 * Current and original content are set together on New or Load. After that, only FileContent
 * changes until the next New or Load.
 */
using System;
using System.IO;
using System.Text;
using BelroDor.IO;

namespace BelroDor.Utils
{
    public class PreserveEncodingWritableTextFile : IWritableTextFile
    {
        private string _fileContent;
        /// <summary>
        /// Set by New, which defaults to UTF-8, or by Load from the reader. Save writes with it.
        /// </summary>
        private Encoding _encoding;

        public PreserveEncodingWritableTextFile(IFileSystem fileSystem)
        {
            FileSystem = fileSystem;
        }

        public string FilePath { get; private set; }
        public bool IsInitialized => _fileContent != null;

        private string _originalFileContent;
        public string OriginalFileContent
        {
            get => _originalFileContent ?? throw new InvalidOperationException("The file has not been initialized yet.");
            private set => _originalFileContent = value ?? throw new ArgumentNullException(nameof(value), @"The file content cannot be <null>.");
        }

        public virtual string FileContent
        {
            get => _fileContent ?? throw new InvalidOperationException("The file has not been initialized yet.");
            set => _fileContent = value ?? throw new ArgumentNullException(nameof(value), @"The file content cannot be <null>.");
        }

        public IFileSystem FileSystem { get; }

        private void LoadFileContent(string fileContent)
        {
            FileContent = fileContent;
            OriginalFileContent = fileContent;
        }

        public void New(string filePath, Encoding encoding = null)
        {
            _encoding = encoding ?? Encoding.UTF8;
            FilePath = filePath;
            LoadFileContent(string.Empty);
        }

        public void Load(string filePath)
        {
            try
            {
                // Any failure is wrapped. FilePath is assigned only after a successful read, so a
                // failed Load keeps the previous path.
                ActionHelper.TryAction(() => LoadInternal(filePath), 10, 100);
            }
            catch (Exception ex)
            {
                throw new BelroDorException(ErrorCode.WritableTextFileUnableToReadFile, $"Unable to read file '{filePath}'", ex);
            }
            FilePath = filePath;
        }

        private void LoadInternal(string filePath)
        {
            using (var stream = FileSystem.File.OpenRead(filePath))
            {
                // UTF-8 without a byte order mark is the reader's starting encoding.
                // CurrentEncoding is read after ReadToEnd so it reflects what the reader used for
                // the content.
                using (var sr = new BelroDor.IO.StreamReader(stream, new UTF8Encoding(false)))
                {
                    var content = sr.ReadToEnd();
                    LoadFileContent(content);
                    _encoding = sr.CurrentEncoding;
                }
            }
        }

        private void SaveInternal()
        {
            // Resolves the full path first so the parent folder can be created, which lets a file
            // made with New be saved into a folder that does not exist yet.
            var directoryPath = BelroDor.IO.Path.GetDirectoryName(FileSystem.Path.GetFullPath(FilePath));
            if (directoryPath != null && !FileSystem.Directory.Exists(directoryPath))
            {
                FileSystem.Directory.CreateDirectory(directoryPath);
            }
            FileSystem.File.WriteAllText(FilePath, FileContent, _encoding);
        }

        public void Save()
        {
            try
            {
                ActionHelper.TryAction(SaveInternal, 10, 100);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access was denied. When the target carries the read-only attribute, a dedicated
                // code and a message telling the user to clear the flag are used.
                if ((FileSystem.File.GetAttributes(FilePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    throw new BelroDorException(ErrorCode.WritableTextFileUnableToUpdateReadOnlyFile, $"Unable to update read-only file: '{FilePath}'. Remove read-only flag and re-run synchronization.", ex);

                throw new BelroDorException(ErrorCode.WritableTextFileUnableToWriteFile, $"Unable to write file '{FilePath}'", ex);
            }
            catch (IOException ex)
            {
                // I/O failures use the general write code. Other exception types are not caught
                // here.
                throw new BelroDorException(ErrorCode.WritableTextFileUnableToWriteFile, $"Unable to write file '{FilePath}'", ex);
            }
        }
    }
}
