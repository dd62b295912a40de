/*
 * Base for loaders that build a FileListBddProject from every file with a given extension under
 * one or more folders of the base folder. GetFolders picks the folders. GetFileList searches them
 * recursively, makes the hits relative to the base folder and sorts them, and CreateProject wraps
 * the result. Subclasses set FileExtension and can override each step.
 */
using System;
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.Projects
{
    /// <summary>
    /// Provides a specflow project from a folder where files with <see cref="FileExtension"/> are located.
    /// </summary>
    public abstract class FolderProjectLoaderBase : IBddProjectLoader
    {
        public virtual string ServiceDescription => $"Folder loader ({FileExtension})";

        /// <summary>
        /// With AutoDetect and no file path, this searches the disk and returns true only when at
        /// least one matching file exists.
        /// </summary>
        public virtual bool CanProcess(BddProjectLoaderArgs args)
        {
            return 
                args.FeatureFileSource.IsType("Folder") ||
                (args.FeatureFileSource.IsType("AutoDetect") 
                && string.IsNullOrEmpty(args.FeatureFileSource.FilePath) 
                && GetFileList(args.FeatureFileSource, args.BaseFolder).Any());
        }

        public virtual IBddProject LoadProject(BddProjectLoaderArgs args)
        {
            var projectFolder = args.BaseFolder;
            var files = GetFileList(args.FeatureFileSource, projectFolder);
            return CreateProject(projectFolder, files, args);
        }

        protected virtual FileListBddProject CreateProject(string projectFolder, string[] fileList, BddProjectLoaderArgs args)
        {
            return new FileListBddProject(projectFolder, fileList);
        }

        protected virtual string[] GetFolders(FeatureFileSourceConfiguration featureFileSource)
        {
            if (string.IsNullOrWhiteSpace(featureFileSource.Folder))
                return new[] {"."};
            return new[] {featureFileSource.Folder };
        }

        public abstract string FileExtension { get; }

        protected virtual string[] GetFileList(FeatureFileSourceConfiguration featureFileSource, string projectFolder)
        {
            return
                GetFolders(featureFileSource)
                .Select(folder => Path.GetFullPath(Path.Combine(projectFolder, folder)))
                .SelectMany(folderFullPath => GetFiles(folderFullPath).Select(f => MakeRelative(f, projectFolder)))
                .OrderBy(f => f)
                .ToArray();
        }

        protected virtual string[] GetFiles(string folderFullPath)
        {
            // Subfolders are searched as well.
            return Directory.GetFiles(folderFullPath, "*" + FileExtension, SearchOption.AllDirectories);
        }

        protected string MakeRelative(string featureFilePath, string rootFolder)
        {
            // Trailing separators are removed first, so roots given as C:\proj\ and C:\proj
            // compare the same.
            var root = rootFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The root must be followed by a separator or end the path. So root C:\proj turns
            // C:\proj\a.feature into a.feature but leaves C:\project\a.feature as it is.
            if (featureFilePath.StartsWith(root) &&
                (featureFilePath.Length == root.Length ||
                 featureFilePath[root.Length] == Path.DirectorySeparatorChar ||
                 featureFilePath[root.Length] == Path.AltDirectorySeparatorChar))
                return featureFilePath.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // Paths outside the root are returned unchanged and stay absolute.
            return featureFilePath;
        }

        public string GetSourceDescription(BddProjectLoaderArgs args)
        {
            var folders = GetFolders(args.FeatureFileSource);
            if (folders.Length == 1)
                return $"folder '{folders[0]}'";
            // Several folders are joined with semicolons.
            return $"folders '{string.Join(";", folders)}'";
        }
    }
}
