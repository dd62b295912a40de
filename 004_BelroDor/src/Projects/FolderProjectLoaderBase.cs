/*
 * Loads a project from a folder tree. It scans for files with FileExtension, makes their paths
 * relative to the base folder, sorts them and wraps them in a FileListSyncProject. Subclasses
 * choose the extension and may override the folders searched, the file scan, the input type and
 * the project created.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Plugins;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public abstract class FolderProjectLoaderBase : ISyncProjectLoader
    {
        public abstract string FileExtension { get; }

        public virtual string? SourceFileInputType => null;
        public virtual string ServiceDescription => $"Folder loader ({FileExtension})";

        /// <summary>
        /// "Folder" projects always qualify. "AutoDetect" qualifies only with no project file path
        /// and at least one matching file, and a scan failure in that case counts as no files
        /// rather than an error.
        /// </summary>
        public virtual bool CanProcess(SyncProjectLoaderArgs args)
        {
            return args.LocalConfiguration.IsType("Folder")
                   || (args.LocalConfiguration.IsType("AutoDetect") && string.IsNullOrEmpty(args.LocalConfiguration.ProjectFilePath) &&
                      GetFileListSafe(args, true).Any());
        }

        public virtual ISyncProject LoadProject(SyncProjectLoaderArgs args)
        {
            string projectFolder = args.BaseFolder;
            // Unlike in CanProcess, IO and access errors here surface as a BelroDorException.
            string[] files = GetFileListSafe(args);
            return CreateProject(projectFolder, files, args);
        }

        protected virtual FileListSyncProject CreateProject(string projectFolder, string[] fileList, SyncProjectLoaderArgs args)
        {
            return new FileListSyncProject(projectFolder, fileList, SourceFileInputType);
        }

        protected virtual string[] GetFolders(LocalConfiguration localConfiguration, string projectFolder, IFileSystem fileSystem)
        {
            return new[] {projectFolder};
        }

        protected virtual string[] GetFileList(LocalConfiguration localConfiguration, string projectFolder, IFileSystem fileSystem)
        {
            // Paths are made relative to projectFolder, not to each searched folder, so files from
            // extra folders keep their position under the project.
            return GetFolders(localConfiguration, projectFolder, fileSystem)
                .SelectMany(folderFullPath => GetFiles(folderFullPath, fileSystem).Select(f => MakeRelative(f, projectFolder)))
                .PathOrderBy()
                .ToArray();
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException are handled; any other exception
        /// propagates unchanged.
        /// </summary>
        private string[] GetFileListSafe(SyncProjectLoaderArgs args, bool emptyOnError = false)
        {
            try
            {
                return GetFileList(args.LocalConfiguration, args.BaseFolder, args.CommandContext.FileSystem);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (emptyOnError) return Array.Empty<string>();
                throw new BelroDorException(ErrorCode.ProjectUnableToLoadFileList, $"Unable to load file list of folder '{args.BaseFolder}'.", ex);
            }
        }

        protected virtual string[] GetFiles(string folderFullPath, IFileSystem fileSystem)
        {
            // The scan searches all subfolders recursively.
            return fileSystem.Directory.EnumerateFiles(folderFullPath, "*" + FileExtension, SearchOption.AllDirectories).ToArray();
        }

        protected string MakeRelative(string featureFilePath, string rootFolder)
        {
            // The prefix check is ordinal-culture and case-sensitive and must end at a folder
            // boundary; a path outside the root is returned unchanged, still absolute.
            var root = rootFolder.TrimEnd(BelroDor.IO.Path.DirectorySeparatorChar, BelroDor.IO.Path.AltDirectorySeparatorChar);
            // With '/' as separator, root "/proj/" trims to "/proj". Then "/proj/a/b.feature"
            // becomes "a/b.feature", "/projX/c.feature" fails the boundary test, and "/proj"
            // itself becomes an empty string.
            return featureFilePath.StartsWith(root) &&
                   (featureFilePath.Length == root.Length ||
                    featureFilePath[root.Length] == BelroDor.IO.Path.DirectorySeparatorChar ||
                    featureFilePath[root.Length] == BelroDor.IO.Path.AltDirectorySeparatorChar)
                ? featureFilePath
                    .Substring(root.Length)
                    .TrimStart(BelroDor.IO.Path.DirectorySeparatorChar, BelroDor.IO.Path.AltDirectorySeparatorChar)
                : featureFilePath;
        }

        /// <summary>
        /// Lists the folders from GetFolders. One folder gives "folder 'x'"; more give "folders
        /// 'a;b'", joined with semicolons.
        /// </summary>
        public string GetProjectDescription(SyncProjectLoaderArgs args)
        {
            string[] folders = GetFolders(args.LocalConfiguration, args.BaseFolder, args.CommandContext.FileSystem);
            if (folders.Length == 1)
                return $"folder '{folders[0]}'";
            return $"folders '{string.Join(";", folders)}'";
        }
    }
}
