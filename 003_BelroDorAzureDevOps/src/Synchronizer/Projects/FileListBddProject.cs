using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    /// <summary>
    /// A project defined only by a list of feature file paths relative to ProjectFolder.
    /// </summary>
    public class FileListBddProject : IBddProject
    {
        public string ProjectFolder { get; }
        public string Type => "FileList";
        public CultureInfo DefaultFeatureFileLanguage => null;
        private readonly string[] featureFiles;

        /// <summary>
        /// Built anew on each enumeration, so callers get fresh input objects every time.
        /// </summary>
        public IEnumerable<IFeatureFileInput> FeatureFiles => featureFiles
            .Select(f => new GenericFeatureFileInput(f, GetFeatureFileInputType(f)));

        /// <summary>
        /// Only a ".feature" extension, in any letter case, counts as Gherkin; everything else is
        /// "Unknown".
        /// </summary>
        private string GetFeatureFileInputType(string featureFilePath)
        {
            bool IsExt(string ext) => ext.Equals(Path.GetExtension(featureFilePath),
                System.StringComparison.OrdinalIgnoreCase);

            if (!IsExt(".feature"))
                return "Unknown";
            return "Gherkin";
        }

        public bool IsSpecFlowProject => false;

        public FileListBddProject(string projectFolder, string[] featureFiles)
        {
            this.featureFiles = featureFiles;
            ProjectFolder = projectFolder;
        }

        /// <summary>
        /// An absolute path in the list passes through unchanged, since Path.Combine keeps a rooted
        /// second argument.
        /// </summary>
        public string GetFullPath(string projectRelativePath)
        {
            return Path.Combine(ProjectFolder, projectRelativePath);
        }
    }
}
