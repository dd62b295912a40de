using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Plugins;

namespace BelroDor.AzureDevOps.Projects
{
    /// <summary>
    /// Provides a specflow project from a folder where <code>.feature</code> files are located.
    /// </summary>
    public class FolderProjectLoader : FolderProjectLoaderBase
    {
        public override string ServiceDescription => "Feature file folder loader";

        /// <summary>
        /// GetFiles searches for "*.feature" in the folder and all its subfolders.
        /// </summary>
        public override string FileExtension => ".feature";
    }
}
