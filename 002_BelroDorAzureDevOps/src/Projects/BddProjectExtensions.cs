/*
 * Extension helpers that check whether a BDD project is a SpecFlow project and narrow it to
 * DotNetBddProject. When the project is not one, they either throw BelroDorException with an
 * optional hint or return null. The SpecFlow checks compare the project type and a source file's
 * design-time generator case-insensitively, and GetFullPath resolves a source file through its
 * project-relative path.
 */
using System;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Projects
{
    public static class BddProjectExtensions
    {
        public static DotNetBddProject AsSpecFlowProjectForSynchronizingAutomation(this IBddProject bddProject, bool throwIfNot = true)
            => AsSpecFlowProject(bddProject, "To disable synchronizing automation, set configuration setting 'synchronization/automation/enabled' to false.", throwIfNot);

        public static DotNetBddProject AsSpecFlowProject(this IBddProject bddProject, string suggestion = null, bool throwIfNot = true)
        {
            // Both conditions must hold: a DotNetBddProject whose Type is not SpecFlow is rejected
            // just like a project of another kind, so callers never get a non-SpecFlow project
            // back.
            if (!(bddProject is DotNetBddProject dotNetProject) || !dotNetProject.IsSpecFlowProject())
            {
                if (throwIfNot)
                {
                    throw new BelroDorException($"The feature you requested can only be used for SpecFlow projects. {suggestion}");
                }

                return null;
            }
            return dotNetProject;
        }

        public static bool HasSpecFlowDesignTimeGeneration(this DotNetProjectSourceFile sourceFile)
        {
            return "SpecFlowSingleFileGenerator".Equals(sourceFile.DesignTimeGenerator, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Decides if the project is configured as SpecFlow project
        /// </summary>
        public static bool IsSpecFlowProject(this IBddProject bddProject)
        {
            return "SpecFlow".Equals(bddProject.Type, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string GetFullPath(this IBddProject bddProject, ISourceFile sourceFile)
            => bddProject.GetFullPath(sourceFile.ProjectRelativePath);
    }
}
