/*
 * Keeps a text file in memory only. Save copies the current content into a private field and Load
 * restores it, while the file system passed in is only stored. New and Load both set the path and
 * reset the current and original content together, so OriginalFileContent reflects the most recent
 * New or Load.
 */
using System;
using System.Text;
using BelroDor.IO;

namespace BelroDor.Utils
{
    public class InMemoryWritableTextFile : IWritableTextFile
    {
        private string _fileContent;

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

        /// <summary>
        /// Starts empty, so Load before any Save yields "".
        /// </summary>
        private string _savedContent = "";

        public InMemoryWritableTextFile(IFileSystem fileSystem, string content = null)
        {
            FileSystem = fileSystem;
            // Without initial content the file starts as new and empty. Otherwise the content
            // becomes the saved state and is loaded. The path is "" in both cases.
            if (content == null)
                New(string.Empty);
            else
            {
                _savedContent = content;
                Load(string.Empty);
            }
        }

        private void LoadFileContent(string fileContent)
        {
            FileContent = fileContent;
            OriginalFileContent = fileContent;
        }

        public void New(string filePath, Encoding encoding = null)
        {
            FilePath = filePath;
            // The encoding argument is ignored here.
            LoadFileContent(string.Empty);
        }

        public void Load(string filePath)
        {
            FilePath = filePath;
            LoadFileContent(_savedContent);
        }

        public void Save()
        {
            // Load returns the saved text whatever path it is given.
            _savedContent = FileContent;
        }
    }
}
