/*
 * Finds the single .csproj file directly inside a folder, for loaders that were not given a
 * project path. FindProjectFile requires exactly one match and throws BelroDorException on none or
 * several, while HasProjectFiles checks without throwing.
 */
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Projects
{
    public class DotNetProjectFileDetector
    {
        public string FindProjectFile(string folder)
        {
            var projFiles = GetProjectFiles(folder);
            if (projFiles.Length > 1)
                throw new BelroDorException(
                    $"Unable to detect .NET/C# project file. Multiple '.csproj' project files found in the specified folder '{folder}'. Try to specify the project file explicitly!");

            var projFile = projFiles.FirstOrDefault();
            if (projFile == null)
                throw new BelroDorException(
                    $"Unable to detect .NET/C# project file. No '.csproj' project file found in the specified folder '{folder}'. Start the synchronization from the folder where the project file is located or specify the project file explicitly!");

            return projFile;
        }

        private string[] GetProjectFiles(string folder)
        {
            // Searches only the folder itself and not its subfolders, so a project one level down
            // is not found.
            return Directory.GetFiles(folder, "*.csproj");
        }

        public bool HasProjectFiles(string folder)
        {
            return GetProjectFiles(folder).Any();
        }
    }
}
