/*
 * Builds a BDD project from the root folder and feature file list in the sync settings, read anew
 * on each LoadProject call.
 */
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.Synchronizer
{
    public class FileListProjectLoader : IBddProjectLoader
    {
        private readonly SyncSettings _settings;

        public FileListProjectLoader(SyncSettings settings)
        {
            _settings = settings;

        }
        public IBddProject LoadProject()
        {
            return new FileListBddProject(_settings.RootFolder, _settings.FeatureFileList);
        }
    }
}
