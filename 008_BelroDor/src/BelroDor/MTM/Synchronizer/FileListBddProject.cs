/*
 * Bare project made of a given feature file list and a folder. It reports no default language and
 * no SpecFlow use, and resolves relative paths against the folder.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BelroDor.MTM.Interfaces;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Synchronizer
{
    public class FileListBddProject : IBddProject
    {
        public string ProjectFolder { get; }
        public string Type => "FileList";
        public CultureInfo DefaultFeatureFileLanguage => null;
        private readonly string[] featureFiles;

        /// <summary>
        /// Evaluated on each enumeration, so fresh FeatureFileInput objects are created every time.
        /// </summary>
        public IEnumerable<FeatureFileInput> FeatureFiles => featureFiles
            .Select(f => new FeatureFileInput(f));

        public bool UsesSpecFlowPlusExcel => false;
        public bool UsesSpecFlowPlusRunner => false;

        public bool IsSpecFlowProject => false;

        public FileListBddProject(string projectFolder, string[] featureFiles)
        {
            this.featureFiles = featureFiles;
            ProjectFolder = projectFolder;
        }

        /// <summary>
        /// Path.Combine returns an already rooted projectRelativePath unchanged, so absolute list
        /// entries bypass ProjectFolder.
        /// </summary>
        public string GetFullPath(string projectRelativePath)
        {
            return Path.Combine(ProjectFolder, projectRelativePath);
        }
    }
}
