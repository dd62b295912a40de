/*
 * Holds what was read from a .NET project file: folder, name, namespace, assembly name, code
 * extension and the source files that may contain tests. These are exposed through IBddProject.
 * DotNetProjectSourceFiles and LocalTestContainerFiles return the same list object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BelroDor.AzureDevOps.Projects
{
    public class DotNetBddProject : IBddProject
    {
        public string DefaultNamespace { get; }

        public string CodeExtension { get; }

        public string ProjectFilePath { get; }

        public string ProjectFolder { get; }

        public List<DotNetProjectSourceFile> DotNetProjectSourceFiles { get; }
        public IEnumerable<ISourceFile> LocalTestContainerFiles => DotNetProjectSourceFiles;

        public string ProjectName { get; }

        public string AssemblyName { get; set; }

        public string Type { get; }

        public CultureInfo DefaultCulture { get; internal set; }


        /// <summary>
        /// Folder, name and code extension are required and throw when null. A null namespace or
        /// assembly name falls back to the project name, and a null file list becomes an empty one.
        /// </summary>
        public DotNetBddProject(string type, string projectFolder, string projectName, string defaultNamespace, string assemblyName, string codeExtension, string projectFilePath, List<DotNetProjectSourceFile> localTestContainerFiles = null, CultureInfo defaultCulture = null)
        {
            Type = type;
            ProjectFolder = projectFolder ?? throw new ArgumentNullException(nameof(projectFolder));
            ProjectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
            DefaultNamespace = defaultNamespace ?? projectName;
            AssemblyName = assemblyName ?? projectName;
            CodeExtension = codeExtension ?? throw new ArgumentNullException(nameof(codeExtension));
            ProjectFilePath = projectFilePath;
            DotNetProjectSourceFiles = localTestContainerFiles ?? new List<DotNetProjectSourceFile>();
            DefaultCulture = defaultCulture;
        }

        public string GetFullPath(string projectRelativePath)
        {
            // Resolves the path against ProjectFolder and normalizes it, so folder C:\p with
            // ..\x\a.feature gives C:\x\a.feature.
            return Path.GetFullPath(Path.Combine(ProjectFolder, projectRelativePath));
        }
    }
}
