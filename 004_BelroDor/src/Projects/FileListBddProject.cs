/*
 * BDD project defined only by a folder and a list of project-relative file paths. Each listed path
 * is exposed as a source file whose input type is either a fixed value or guessed from its
 * extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BelroDor.Projects
{
    public class FileListBddProject : IBddProject
    {
        private readonly string[] _sourceFiles;
        protected readonly string _sourceFileInputType;

        public string ProjectFolder { get; }

        public string Type => "FileList";
        public virtual CultureInfo DefaultCulture => null;
        /// <summary>
        /// Creates new GenericSourceFile objects on every enumeration.
        /// </summary>
        public IEnumerable<ISourceFile> LocalTestContainerFiles => _sourceFiles.Select(projectRelativePath => new GenericSourceFile(projectRelativePath, GetSourceFileInputType(projectRelativePath)));

        protected virtual string GetSourceFileInputType(string sourceFilePath)
        {
            // An explicit input type wins for every file. Otherwise "a/Login.FEATURE" becomes
            // "Gherkin" (the extension check ignores case) and "a/Login.cs" becomes "Unknown".
            return _sourceFileInputType ?? (string.Equals(".feature", Path.GetExtension(sourceFilePath), StringComparison.OrdinalIgnoreCase) ? "Gherkin" : "Unknown");
        }

        public FileListBddProject(string projectFolder, string[] sourceFiles, string sourceFileInputType = null)
        {
            _sourceFiles = sourceFiles;
            _sourceFileInputType = sourceFileInputType;
            ProjectFolder = projectFolder;
        }

        public string GetFullPath(string projectRelativePath)
        {
            return Path.Combine(ProjectFolder, projectRelativePath);
        }
    }
}
