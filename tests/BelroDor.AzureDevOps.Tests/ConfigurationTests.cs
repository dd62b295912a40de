/*
 * Checks that the configuration loader reads a JSON file, resolves relative paths against that
 * file's folder, and joins the server URL with the project name. It also checks that
 * CheckConfiguration rejects a project URL given together with a server URL. Each test instance
 * creates its own temporary folder, and Dispose deletes that folder with its contents.
 */
using System;
using System.IO;
using BelroDor.AzureDevOps.Configuration;
using Xunit;

namespace BelroDor.AzureDevOps.Tests
{
    public sealed class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps parallel or repeated runs from sharing files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "belrodor-ado-" + Guid.NewGuid().ToString("N"));

        public ConfigurationTests() => Directory.CreateDirectory(_folder);

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// The JSON is written as belrodor.json into the test folder, so every relative path in it
        /// refers to that folder.
        /// </summary>
        private BelroDorConfiguration Load(string json)
        {
            var configFile = Path.Combine(_folder, "belrodor.json");
            File.WriteAllText(configFile, json);
            return new BelroDorConfigurationLoader().Load(configFile);
        }

        [Fact]
        public void Config_file_is_read_with_relative_paths_resolved_and_server_url_plus_project_combined()
        {
            File.WriteAllText(Path.Combine(_folder, "features.txt"), "A.feature");
            var config = Load(@"{
  ""remote"": { ""serverUrl"": ""http://localhost:8080/tfs/DefaultCollection/"", ""project"": ""Calc"" },
  ""local"": { ""featureFileSource"": { ""type"": ""listFile"", ""filePath"": ""features.txt"" } }
}");

            config.CheckConfiguration();
            // The server URL ends with a slash, yet the expected result has exactly one slash
            // before "Calc", so the slash is not doubled.
            Assert.Equal("http://localhost:8080/tfs/DefaultCollection/Calc", config.Remote.GetCombinedProjectUrl());
            Assert.True(config.Local.FeatureFileSource.IsType(FeatureFileSourceType.ListFile));
            // The expected path is the test folder joined with the relative name, not the working
            // directory.
            Assert.Equal(Path.Combine(_folder, "features.txt"), config.Local.FeatureFileSource.FilePath);
        }

        [Fact]
        public void Project_url_next_to_server_url_is_a_configuration_error()
        {
            var config = Load(@"{ ""remote"": { ""projectUrl"": ""http://localhost:8080/tfs/DefaultCollection/Calc"", ""serverUrl"": ""http://localhost:8080/tfs/DefaultCollection"" } }");

            var ex = Assert.Throws<BelroDorConfigurationException>(() => config.CheckConfiguration());
            Assert.Contains("'projectUrl' or 'serverUrl'+'project'", ex.Message);
        }
    }
}
