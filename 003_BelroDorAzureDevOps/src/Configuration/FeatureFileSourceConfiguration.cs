/*
 * Says where feature files come from and checks that the file path and folder settings suit the
 * chosen source type.
 */
namespace BelroDor.AzureDevOps.Configuration
{
    public class FeatureFileSourceConfiguration
    {
        public FeatureFileSourceType Type { get; set; }

        public string FilePath { get; set; }

        public string Folder { get; set; }

        public void CheckConfiguration()
        {
            if (Type == FeatureFileSourceType.ListFile && string.IsNullOrWhiteSpace(FilePath))
                throw new BelroDorConfigurationException("'filePath' must be specified when type is 'listFile'");

            if (Type == FeatureFileSourceType.StdIn && !string.IsNullOrWhiteSpace(FilePath))
                throw new BelroDorConfigurationException("'filePath' cannot be specified when type is 'stdIn'");

            // Folder is allowed only with type Folder, while FilePath is rejected only for StdIn;
            // a Folder type with a FilePath is not refused here.
            if (Type != FeatureFileSourceType.Folder && !string.IsNullOrWhiteSpace(Folder))
                throw new BelroDorConfigurationException("'folder' cannot be specified when type is not 'folder'");

            // Both paths are passed on whatever the type; the last argument is false for the file
            // path and true for the folder.
            BelroDorConfigurationLoader.CheckPathExists(FilePath, "local/featureFileSource/filePath", false);
            BelroDorConfigurationLoader.CheckPathExists(Folder, "local/featureFileSource/folder", true);
        }
    }
}
