/*
 * Extends the SpecFlow configuration loader to read reqnroll.json with the same JSON handling as
 * specflow.json.
 */
using BelroDor.IO;
using Newtonsoft.Json.Linq;

namespace BelroDor.Projects
{
    public class ReqnrollConfigurationLoader : SpecFlowConfigurationLoader
    {
        public const string ReqnrollJsonConfigFileName = "reqnroll.json";

        protected override void LoadConfigurationFromFile(string configurationFilePath, string fileName, DotNetBddConfigurationSettings dotNetBddConfiguration, DeveroomConfiguration configuration, IFileSystem fileSystem)
        {
            // The name match ignores case, so "Reqnroll.json" is also read. Any other name, such
            // as App.config or specflow.json, goes to the base loader.
            if (ReqnrollJsonConfigFileName.Equals(fileName, System.StringComparison.InvariantCultureIgnoreCase))
            {
                dotNetBddConfiguration.SourceConfigurationFile = configurationFilePath;
                LoadFromSpecFlowJsonConfig(configurationFilePath, configuration, fileSystem);
            }
            else
            {
                base.LoadConfigurationFromFile(configurationFilePath, fileName, dotNetBddConfiguration, configuration, fileSystem);
            }
        }
    }
}
