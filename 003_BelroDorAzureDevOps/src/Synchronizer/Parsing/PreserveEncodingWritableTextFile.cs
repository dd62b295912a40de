/*
 * Holds a text file in memory so it can be edited and written back in the encoding it was read
 * with. New or Load must run first. Until then FileContent and OriginalFileContent throw
 * InvalidOperationException and IsInitialized is false. Both New and Load set the current and
 * original text to the same value, so a caller can compare them after edits. Save then writes
 * FileContent to FilePath.
 */
using System;
using System.IO;
using System.Text;

namespace BelroDor.AzureDevOps.Synchronizer.Parsing
{
    public class PreserveEncodingWritableTextFile : IWritableTextFile
    {
        private string _fileContent;
        private Encoding _encoding;
        public string FilePath { get; private set; }
        public bool IsInitialized => _fileContent != null;
        private string _originalFileContent;

        public string OriginalFileContent
        {
            get => _originalFileContent ?? throw new InvalidOperationException("The file has not been initialized yet.");
            private set => _originalFileContent = value ?? throw new ArgumentNullException(nameof(value), "The file content cannot be <null>.");
        }

        public virtual string FileContent
        {
            get => _fileContent ?? throw new InvalidOperationException("The file has not been initialized yet.");
            set => _fileContent = value ?? throw new ArgumentNullException(nameof(value), "The file content cannot be <null>.");
        }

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
            string content;
            // UTF-8 without BOM is only the fallback: the reader still detects a byte order mark,
            // and Save reuses CurrentEncoding as read after ReadToEnd, so a UTF-16 file stays
            // UTF-16.
            using (var reader = new StreamReader(filePath, new UTF8Encoding(false)))
            {
                content = reader.ReadToEnd();
                _encoding = reader.CurrentEncoding;
            }
            LoadFileContent(content);
            FilePath = filePath;
        }

        public void Save()
        {
            File.WriteAllText(FilePath, FileContent, _encoding);
        }
    }
}
