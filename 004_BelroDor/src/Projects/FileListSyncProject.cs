using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelroDor.IO;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    /// <summary>
    /// A synchronization project over a fixed list of project-relative files. Each path becomes a
    /// GenericSourceFile whose type comes from the constructor or from the file extension.
    /// </summary>
    public class FileListSyncProject : IFileSystemSyncProject
    {
        private readonly string[] _files;
        protected readonly string _sourceFileInputType;

        public FileListSyncProject(string projectFolder, string[] sourceFiles, string? sourceFileInputType = null)
        {
            _files = sourceFiles;
            _sourceFileInputType = sourceFileInputType;
            ProjectFolder = projectFolder;
        }

        public string ProjectFolder { get; }
        public string Type => "FileList";

        public virtual CultureInfo? DefaultCulture => null;

        /// <summary>
        /// Projected anew on each enumeration, so every read yields fresh GenericSourceFile objects
        /// in the given order.
        /// </summary>
        public IEnumerable<ISourceReference> SourceReferences =>
            _files.Select(projectRelativePath => new GenericSourceFile(projectRelativePath, GetSourceFileInputType(projectRelativePath)));

        protected virtual string GetSourceFileInputType(string sourceFilePath)
        {
            // An explicit input type applies to all files. Otherwise ".feature" in any case is
            // "Gherkin" and anything else is "Unknown": "a/b.FEATURE" gives "Gherkin" and
            // "a/b.txt" gives "Unknown".
            return _sourceFileInputType
                   ?? (".feature".Equals(Path.GetExtension(sourceFilePath), StringComparison.OrdinalIgnoreCase)
                       ? "Gherkin"
                       : "Unknown");
        }

        public string GetFullPath(ISourceReference sourceReference)
        {
            // AsSourceFile throws BelroDorException for a reference that is not an ISourceFile.
            return Path.Combine(ProjectFolder, sourceReference.AsSourceFile().ProjectRelativePath);
        }
    }
}
