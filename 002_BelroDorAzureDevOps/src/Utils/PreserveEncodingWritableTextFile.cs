/*
 * Reads and writes a text file on disk while keeping its encoding. Load records the encoding the
 * reader detected, New picks one, and Save writes FileContent back with it, creating missing
 * folders. OriginalFileContent keeps the text as of the last New or Load and is untouched by edits
 * and Save.
 */
using System;
using System.Text;
using BelroDor.AzureDevOps.Configuration;

namespace BelroDor.AzureDevOps.Utils
{
    public class PreserveEncodingWritableTextFile : IWritableTextFile
    {
        private string _fileContent;
        private Encoding _encoding;
        private string _originalFileContent;

        public string FilePath { get; private set; }

        public bool IsInitialized => _fileContent != null;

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
            // Encoding.UTF8 writes a byte order mark, so a new file saved without an explicit
            // encoding starts with one.
            _encoding = encoding ?? Encoding.UTF8;
            FilePath = filePath;
            LoadFileContent(string.Empty);
        }

        public void Load(string filePath)
        {
            // The reader detects a byte order mark and otherwise falls back to UTF-8 without one.
            // CurrentEncoding is read after ReadToEnd to get the detected result, so Save keeps a
            // BOM only if the file had one.
            using (var fileReader = new System.IO.StreamReader(filePath, new UTF8Encoding(false)))
            {
                var fileContent = fileReader.ReadToEnd();
                LoadFileContent(fileContent);
                _encoding = fileReader.CurrentEncoding;
            }
            FilePath = filePath;
        }

        private void SaveInternal()
        {
            // Missing parent folders are created first, since WriteAllText does not create them;
            // the full path makes a bare file name resolve against the working folder.
            var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath));
            if (directory != null && !System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            System.IO.File.WriteAllText(FilePath, FileContent, _encoding);
        }

        public void Save()
        {
            try
            {
                SaveInternal();
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                // Access denial gets a specific message when the file is marked read-only and a
                // generic one otherwise; both keep the original exception as inner.
                if ((System.IO.File.GetAttributes(FilePath) & System.IO.FileAttributes.ReadOnly) != 0)
                {
                    throw new BelroDorException($"Unable to update read-only file: '{FilePath}'. Remove read-only flag and re-run synchronization.",
                                                unauthorizedAccessException);
                }

                throw new BelroDorException($"Unable to write file '{FilePath}'", unauthorizedAccessException);
            }
        }
    }
}
