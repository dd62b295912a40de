/*
 * Describes a loaded .NET project: its folder, file, names, code extension, optional default
 * culture and source files, which also serve as its source references. A missing namespace or
 * assembly name falls back to the project name, while a missing folder, project name or code
 * extension throws. GetFullPath resolves a source reference against the project folder through the
 * injected file system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BelroDor.Configuration;
using BelroDor.IO;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public class DotNetSyncProject : IFileSystemSyncProject
    {
        public DotNetSyncProject(string type, string projectFolder, string projectName, string defaultNamespace, string assemblyName, string codeExtension, string projectFilePath, IFileSystem fileSystem, List<DotNetProjectSourceFile> localTestContainerFiles = null, CultureInfo defaultCulture = null)
        {
            _fileSystem = fileSystem;
            DefaultNamespace = defaultNamespace ?? projectName;

            CodeExtension = codeExtension ?? throw new ArgumentNullException(nameof(codeExtension));
            ProjectFilePath = projectFilePath;
            ProjectFolder = projectFolder ?? throw new ArgumentNullException(nameof(projectFolder));
            // The given list is stored by reference, so later changes to it show through
            // DotNetProjectSourceFiles; null becomes a new empty list.
            DotNetProjectSourceFiles = localTestContainerFiles ?? new List<DotNetProjectSourceFile>();
            ProjectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
            AssemblyName = assemblyName ?? projectName;
            Type = type;

            DefaultCulture = defaultCulture;
        }

        public string DefaultNamespace { get; }

        public string CodeExtension { get; }
        public string ProjectFilePath { get; }
        public string ProjectFolder { get; }
        private IFileSystem _fileSystem;
        public List<DotNetProjectSourceFile> DotNetProjectSourceFiles { get; }
        public IEnumerable<ISourceReference> SourceReferences => DotNetProjectSourceFiles;

        public string ProjectName { get; }

        public string AssemblyName { get; set; }

        public string Type { get; }

        /// <summary>
        /// The internal setter restricts changes after construction to code in the same assembly.
        /// </summary>
        public CultureInfo DefaultCulture { get; internal set; }


        public string GetFullPath(ISourceReference sourceReference)
        {
            // Example: folder '/p' and relative path 'Features/A.feature' are joined to
            // '/p/Features/A.feature', and the file system then turns that into a full path.
            string absolutePath = Path.Combine(ProjectFolder, sourceReference.AsSourceFile().ProjectRelativePath);
            return _fileSystem.Path.GetFullPath(absolutePath);
        }
    }
}
