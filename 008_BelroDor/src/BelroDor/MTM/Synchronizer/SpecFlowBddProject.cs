/*
 * Wraps an MSBuild SpecFlow project as an IBddProject, with extension methods to get the SpecFlow
 * project back or resolve feature file paths. Callers that need SpecFlow-only features go through
 * AsSpecFlowProject, which fails for any other IBddProject.
 */
using System.Collections.Generic;
using System.IO;
using BelroDor.MTM.Interfaces;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Project;

namespace BelroDor.MTM.Synchronizer
{
    public static class SpecFlowBddProjectExtensions
    {
        public static SpecFlowProject AsSpecFlowProjectForSynchronizingAutomation(this IBddProject bddProject)
        {
            return bddProject.AsSpecFlowProject("To disable synchronizing automation, use the --skipAutomation option.");
        }

        public static SpecFlowProject AsSpecFlowProject(this IBddProject bddProject, string suggestion = null)
        {
            // A null bddProject also fails the cast and throws here; a null suggestion adds
            // nothing to the message.
            var specFlowBddProject = bddProject as SpecFlowBddProject;
            if (specFlowBddProject == null)
                throw new BelroDorException("The feature you requested can only be used for SpecFlow projects. " + suggestion);
            return specFlowBddProject.SpecFlowProject;
        }

        /// <summary>
        /// Resolves the feature file's ProjectRelativePath against the project folder.
        /// </summary>
        public static string GetFullPath(this IBddProject bddProject, FeatureFileInput featureFileInput)
        {
            return bddProject.GetFullPath(featureFileInput.ProjectRelativePath);
        }
    }

    /// <summary>
    /// A SpecFlow project read from its MSBuild project file.
    /// </summary>
    public class SpecFlowBddProject : IBddProject
    {
        public MsBuildSpecFlowProject SpecFlowProject { get; }

        public string ProjectFolder => SpecFlowProject.ProjectSettings.ProjectFolder;
        public IEnumerable<FeatureFileInput> FeatureFiles => SpecFlowProject.FeatureFiles;
        public bool UsesSpecFlowPlusExcel => SpecFlowProject.UsesSpecFlowPlusExcel;
        public bool UsesSpecFlowPlusRunner => SpecFlowProject.UsesSpecFlowPlusRunner;
        /// <summary>
        /// Always true, since this type only wraps SpecFlow projects.
        /// </summary>
        public bool IsSpecFlowProject => true;

        public SpecFlowBddProject(MsBuildSpecFlowProject specFlowProject)
        {
            SpecFlowProject = specFlowProject;
        }

        /// <summary>
        /// Combines the project folder with the relative path and normalizes the result: "C:\Proj"
        /// and "Features\..\A.feature" give "C:\Proj\A.feature". A rooted argument replaces the
        /// folder.
        /// </summary>
        public string GetFullPath(string projectRelativePath)
        {
            return Path.GetFullPath(Path.Combine(ProjectFolder, projectRelativePath));
        }
    }
}
