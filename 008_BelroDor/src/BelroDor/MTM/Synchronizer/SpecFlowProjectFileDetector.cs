using System.IO;
using System.Linq;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.Synchronizer
{
    /// <summary>
    /// Helper class to find SpecFlow automation project file
    /// </summary>
    public class SpecFlowProjectFileDetector
    {
        /// <summary>
        /// Find project file in a folder
        /// </summary>
        /// <param name="folder">Folder path</param>
        /// <returns>Path of the project file</returns>
        public string FindProjectFile(string folder)
        {
            // Only *.csproj files directly in the folder are searched, not subfolders.
            var files = Directory.GetFiles(folder, "*.csproj");
            // Several candidates are ambiguous, so this throws instead of picking one. No
            // candidate throws below.
            if (files.Length > 1)
                throw new BelroDorException(string.Format(
                    "Unable to detect SpecFlow project file. Multiple project files found in the specified folder '{0}'. Try to specify the project file explicitly!", folder));

            string singleFile = files.FirstOrDefault();
            if (singleFile == null)
                throw new BelroDorException(string.Format("Unable to detect SpecFlow project file. No project file found in the specified folder '{0}'. Start the synchorniztion from the folder where the project file is located or specify the project file explicitly!", folder));

            return singleFile;
        }
    }
}
