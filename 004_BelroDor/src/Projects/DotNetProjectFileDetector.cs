/*
 * Lists '.csproj' files directly inside one folder, not its subfolders. It can report whether any
 * exist, or return the one file and throw when there are none or several.
 */
using System.IO;
using System.Linq;
using BelroDor.IO;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public class DotNetProjectFileDetector
    {
        public string FindProjectFile(string folder, IFileSystem fileSystem)
        {
            string[] projectFiles = GetProjectFiles(folder, fileSystem);
            // With two or more candidates there is no way to choose, so the caller must name the
            // project file.
            if (projectFiles.Length > 1)
                throw new BelroDorException(ErrorCode.ProjectMultipleDotNetProjectFilesFound, $"Unable to detect .NET/C# project file. Multiple '.csproj' project files found in the specified folder '{folder}'. Try to specify the project file explicitly!");

            string projectFile = projectFiles.FirstOrDefault();
            // Reached only when the folder holds no '.csproj' file at all.
            if (projectFile == null)
                throw new BelroDorException(ErrorCode.ProjectNoDotNetProjectFilesFound, $"Unable to detect .NET/C# project file. No '.csproj' project file found in the specified folder '{folder}'. Start the synchronization from the folder where the project file is located or specify the project file explicitly!");

            return projectFile;
        }

        private string[] GetProjectFiles(string folder, IFileSystem fileSystem)
        {
            // ToArray builds the list once, so the count check and FirstOrDefault in
            // FindProjectFile both read the same result.
            return fileSystem.Directory.EnumerateFiles(folder, "*.csproj", SearchOption.TopDirectoryOnly).ToArray();
        }

        public bool HasProjectFiles(string folder, IFileSystem fileSystem)
        {
            return GetProjectFiles(folder, fileSystem).Any();
        }
    }
}
