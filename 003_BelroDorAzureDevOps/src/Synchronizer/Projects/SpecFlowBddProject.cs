using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public static class SpecFlowBddProjectExtensions
    {
        public static SpecFlowBddProject AsSpecFlowProjectForSynchronizingAutomation(this IBddProject bddProject)
        {
            return bddProject.AsSpecFlowProject("To disable synchronizing automation, set configuration setting 'synchronization/automation/enabled' to false.");
        }

        /// <summary>
        /// Returns the project only if it is a SpecFlowBddProject, otherwise throws. A null
        /// suggestion just leaves the message without a hint.
        /// </summary>
        public static SpecFlowBddProject AsSpecFlowProject(this IBddProject bddProject, string suggestion = null)
        {
            var specFlowBddProject = bddProject as SpecFlowBddProject;
            if(!(bddProject is SpecFlowBddProject))
                throw new BelroDorException("The feature you requested can only be used for SpecFlow projects. " + suggestion);
            return specFlowBddProject;
        }

        public static string GetFullPath(this IBddProject bddProject, IFeatureFileInput featureFileInput)
        {
            return bddProject.GetFullPath(featureFileInput.ProjectRelativePath);
        }
    }

    public class SpecFlowBddProject : IBddProject
    {
        public string DefaultNamespace { get; }
        public string CodeExtension { get; }
        public SpecFlowConfigurationSettings SpecFlowConfigurationSettings { get; internal set; }

        public string ProjectFolder { get; }
        internal List<CodeGenerationSupportedFeatureFileInput> FeatureFilesInternal { get; }

        /// <summary>
        /// This can be null, because settings created with no configuration file leave the language
        /// unset.
        /// </summary>
        public CultureInfo DefaultFeatureFileLanguage => SpecFlowConfigurationSettings.DefaultFeatureLanguage;

        public IEnumerable<IFeatureFileInput> FeatureFiles => FeatureFilesInternal;

        public string ProjectName { get; }
        public string AssemblyName { get; set; }

        public bool IsSpecFlowProject => true;

        /// <summary>
        /// IsSpecFlowProject is always true here, so this always returns "SpecFlow".
        /// </summary>
        public string Type {
            get
            {
                if (!IsSpecFlowProject)
                    return "DotNetProj";
                return "SpecFlow";
            }
        }

        /// <summary>
        /// Folder, name and code extension are required. Namespace and assembly name fall back to
        /// the project name. Missing settings and feature files become empty instances.
        /// </summary>
        public SpecFlowBddProject(string projectFolder, string projectName, string defaultNamespace, SpecFlowConfigurationSettings configurationSettings, string assemblyName, string codeExtension, List<CodeGenerationSupportedFeatureFileInput> featureFiles = null)
        {
            ProjectFolder = projectFolder ?? throw new ArgumentNullException(nameof(projectFolder));
            ProjectName = projectName ?? throw new ArgumentNullException(nameof(projectName));
            DefaultNamespace = defaultNamespace ?? projectName;
            AssemblyName = assemblyName ?? projectName;
            SpecFlowConfigurationSettings = configurationSettings ?? new SpecFlowConfigurationSettings();
            CodeExtension = codeExtension ?? throw new ArgumentNullException(nameof(codeExtension));
            FeatureFilesInternal = featureFiles ?? new List<CodeGenerationSupportedFeatureFileInput>();
        }

        public string GetFullPath(string projectRelativePath)
        {
            // For example, "C:\Proj" plus "Features\A.feature" gives "C:\Proj\Features\A.feature".
            // ".." segments are resolved, and an absolute relative path replaces the folder.
            return Path.GetFullPath(Path.Combine(ProjectFolder, projectRelativePath));
        }
    }
}
