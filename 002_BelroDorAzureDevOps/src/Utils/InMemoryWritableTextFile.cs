/*
 * Keeps a text file's content in memory. Save copies FileContent into a private saved slot, and
 * Load reads that slot back, recording the path but never touching disk. OriginalFileContent holds
 * the text as of the last New or Load and is not changed by edits or by Save.
 */
using System;

namespace BelroDor.AzureDevOps.Utils
{
    public class InMemoryWritableTextFile : IWritableTextFile
    {
        private string _savedContent;
        private string _fileContent;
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

        /// <summary>
        /// Given content, that text becomes the saved version and is loaded. Without it, the file
        /// starts empty, and a later Load before any Save throws because the saved slot is still
        /// null.
        /// </summary>
        public InMemoryWritableTextFile(string content = null)
        {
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

        public void New(string filePath, System.Text.Encoding encoding = null)
        {
            FilePath = filePath;
            LoadFileContent(string.Empty);
        }

        public void Load(string filePath)
        {
            FilePath = filePath;
            LoadFileContent(_savedContent);
        }

        public void Save()
        {
            _savedContent = FileContent;
        }
    }
}
