/*
 * Adapts the injected file-system abstraction to the configuration loader's file-action interface,
 * passing each call straight through. GetParentDirectory returns null when the directory has no
 * parent.
 */
using BelroDor.IO;

namespace BelroDor.Configuration
{
    public class BelroDorFileSystemActions : BelroDorConfigurationLoader.IFileSystemActions
    {
        private readonly IFileSystem _fileSystem;

        public BelroDorFileSystemActions(IFileSystem fileSystem) => this._fileSystem = fileSystem;

        public bool FileExists(string path) => this._fileSystem.File.Exists(path);

        public string GetParentDirectory(string directoryPath) => this._fileSystem.DirectoryInfo.New(directoryPath).Parent?.FullName;

        public string FileReadAllText(string path) => this._fileSystem.File.ReadAllText(path);

        public bool DirectoryExists(string path) => this._fileSystem.Directory.Exists(path);

        public string GetFullPath(string path) => this._fileSystem.Path.GetFullPath(path);
    }
}
