/*
 * An IBddProject built from a plain list of project-relative file paths, with no project file
 * behind it. A .feature extension, in any letter case, gives type Gherkin, and anything else gives
 * Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BelroDor.AzureDevOps.Projects
{
    public class FileListBddProject : IBddProject
    {
        private readonly string[] _featureFiles;

        public string ProjectFolder { get; }

        public string Type => "FileList";

        public CultureInfo DefaultCulture => null;

        /// <summary>
        /// Builds new GenericSourceFile objects on every enumeration.
        /// </summary>
        public IEnumerable<ISourceFile> LocalTestContainerFiles => _featureFiles.Select(f => new GenericSourceFile(f, GetFeatureFileInputType(f)));

        private string GetFeatureFileInputType(string featureFilePath)
        {
            if (!".feature".Equals(Path.GetExtension(featureFilePath), StringComparison.OrdinalIgnoreCase))
                return "Unknown";

            return "Gherkin";
        }

        public FileListBddProject(string projectFolder, string[] featureFiles)
        {
            _featureFiles = featureFiles;
            ProjectFolder = projectFolder;
        }

        public string GetFullPath(string projectRelativePath)
        {
            // Unlike the .NET project, this does not normalize the combined path, so ..\ segments
            // stay in it.
            return Path.Combine(ProjectFolder, projectRelativePath);
        }
    }
}
