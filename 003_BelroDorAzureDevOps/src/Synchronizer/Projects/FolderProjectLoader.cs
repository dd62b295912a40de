/*
 * Recursively searches the configured folder for .feature files, using "." when no folder is set,
 * with the folder resolved against the base folder. Each path found is turned back into one
 * relative to the base folder, and the resulting list becomes a FileListBddProject.
 */
using System.IO;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class FolderProjectLoader : IBddProjectLoader
    {
        private string Folder => _settings.Configuration.Local.FeatureFileSource.Folder ?? ".";
        private readonly SyncSettings _settings;

        public FolderProjectLoader(SyncSettings settings)
        {
            _settings = settings;
        }

        public IBddProject LoadProject()
        {
            var projectFolder = _settings.BaseFolder;
            var featureFileList = GetFeatureFileList(Folder, projectFolder);
            return new FileListBddProject(projectFolder, featureFileList);
        }

        private string[] GetFeatureFileList(string folder, string projectFolder)
        {
            return Directory.GetFiles(Path.GetFullPath(Path.Combine(projectFolder, folder)), "*.feature", SearchOption.AllDirectories).Select(f => MakeRelative(f, projectFolder)).ToArray();
        }

        private string MakeRelative(string featureFilePath, string rootFolder)
        {
            var root = rootFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trailing separators are trimmed from the root, and the character right after it must
            // be a separator. So root "/p/" turns "/p/f/a.feature" into "f/a.feature", while
            // "/proj/a.feature" is not cut to "roj/a.feature". A path that is not under the root
            // comes back unchanged, still absolute.
            if (featureFilePath.StartsWith(root) &&
                (featureFilePath.Length == root.Length ||
                 featureFilePath[root.Length] == Path.DirectorySeparatorChar ||
                 featureFilePath[root.Length] == Path.AltDirectorySeparatorChar))
            {
                return featureFilePath.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            return featureFilePath;
        }

        public string GetSourceDescription()
        {
            return $"folder '{Folder}'";
        }
    }
}
