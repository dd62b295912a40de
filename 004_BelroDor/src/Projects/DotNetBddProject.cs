/*
 * Describes a .NET BDD project: its folder, names, code extension and the source files that hold
 * local test cases. It resolves project-relative paths against the project folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BelroDor.Projects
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

        public DotNetBddProject(string type, string projectFolder, string projectName, string defaultNamespace, string assemblyName, string codeExtension, string projectFilePath, List<DotNetProjectSourceFile> localTestContainerFiles = null, CultureInfo defaultCulture = null)
        {
            Type = type;
            // Folder, project name and code extension are required. Type and project file path may
            // be null.
            ProjectFolder = projectFolder ?? throw new ArgumentNullException("projectFolder");
            ProjectName = projectName ?? throw new ArgumentNullException("projectName");
            // Namespace and assembly name fall back to the project name. For example, project
            // "Calc.Specs" with a null assembly name gets AssemblyName "Calc.Specs".
            DefaultNamespace = defaultNamespace ?? projectName;
            AssemblyName = assemblyName ?? projectName;
            CodeExtension = codeExtension ?? throw new ArgumentNullException("codeExtension");
            ProjectFilePath = projectFilePath;

            // A null file list becomes an empty list, so DotNetProjectSourceFiles is never null
            // after construction.
            DotNetProjectSourceFiles = localTestContainerFiles ?? new List<DotNetProjectSourceFile>();
            DefaultCulture = defaultCulture;
        }

        public CultureInfo DefaultCulture { get; internal set; }

        public string GetFullPath(string projectRelativePath)
        {
            // Path.GetFullPath makes the result absolute and collapses segments such as "..".
            return Path.GetFullPath(Path.Combine(ProjectFolder, projectRelativePath));
        }
    }
}
