/*
 * Loads the BDD project from an MSBuild project file, and finds the single .csproj in the root
 * folder when no path is configured.
 */
using TechTalk.SpecFlow.Generator.Project.Compatibility;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.Synchronizer
{
    /// <summary>
    /// Loads a BDD project using SpecFlow project file as source
    /// </summary>
    public class SpecFlowProjectFileLoader : IBddProjectLoader
    {
        private readonly SyncSettings settings;

        public SpecFlowProjectFileLoader(SyncSettings settings)
        {
            this.settings = settings;
        }

        public IBddProject LoadProject()
        {
            if (string.IsNullOrEmpty(settings.ProjectFilePath))
            {
                var projectFileDetector = new SpecFlowProjectFileDetector();
                // The detected path is stored back into the shared settings, so later loads skip
                // detection; detection throws when the folder has no project file or several.
                settings.ProjectFilePath = projectFileDetector.FindProjectFile(settings.RootFolder);
            }

            return new SpecFlowBddProject(MsBuildProjectReader.LoadSpecFlowProjectFromMsBuild(settings.ProjectFilePath));
        }
    }
}
