/*
 * Locates the single C# project file in a folder given for synchronization, and reports every
 * failure as a BelroDorException whose message tells the user to name the project file explicitly.
 */
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class SpecFlowProjectFileDetector
    {
        /// <summary>
        /// Requires exactly one *.csproj directly in the folder, without searching subfolders; zero
        /// or several throw BelroDorException.
        /// </summary>
        public string FindProjectFile(string folder)
        {
            string[] projectFiles = Directory.GetFiles(folder, "*.csproj");
            // The count is checked before FirstOrDefault, so an ambiguous folder fails instead of
            // quietly using whichever file GetFiles happened to list first.
            if (projectFiles.Length > 1)
                throw new BelroDorException($"Unable to detect SpecFlow project file. Multiple project files found in the specified folder '{folder}'. Try to specify the project file explicitly!");

            string projectFile = projectFiles.FirstOrDefault();

            // FirstOrDefault returns null only when the array is empty.
            if (projectFile == null)
                throw new BelroDorException($"Unable to detect SpecFlow project file. No project file found in the specified folder '{folder}'. Start the synchorniztion from the folder where the project file is located or specify the project file explicitly!");

            return projectFile;
        }
    }
}
