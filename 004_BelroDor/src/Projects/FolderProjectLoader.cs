/*
 * Folder loader that collects ".feature" files and describes itself as a feature file folder
 * loader.
 */
#nullable enable
using BelroDor.Configuration;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public class FolderProjectLoader : FolderProjectLoaderBase
    {
        public override string ServiceDescription => "Feature file folder loader";
        public override string FileExtension => ".feature";
    }
}
