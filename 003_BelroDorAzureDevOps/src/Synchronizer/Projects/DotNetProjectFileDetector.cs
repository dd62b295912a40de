/*
 * Finds the single C# project file in a folder, looking only at its top level. When none or
 * several are found, it fails with a BelroDorException that tells the user to name the file
 * explicitly.
 */
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class DotNetProjectFileDetector
    {
        public string FindProjectFile(string folder)
        {
            var csprojFiles = Directory.GetFiles(folder, "*.csproj");
            // The count is checked before the first match is taken, so two candidate files never
            // lead to one being picked silently.
            if (csprojFiles.Length > 1)
                throw new BelroDorException($"Unable to detect .NET/C# project file. Multiple '.csproj' project files found in the specified folder '{folder}'. Try to specify the project file explicitly!");

            var projectFile = csprojFiles.FirstOrDefault();
            if (projectFile == null)
                throw new BelroDorException($"Unable to detect .NET/C# project file. No '.csproj' project file found in the specified folder '{folder}'. Start the synchronization from the folder where the project file is located or specify the project file explicitly!");
            return projectFile;
        }
    }
}
