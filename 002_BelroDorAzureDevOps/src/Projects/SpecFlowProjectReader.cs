/*
 * Specialises the .NET project reader for SpecFlow. Files ending in .feature, compared
 * case-insensitively, are the test containers, and each is typed Gherkin. specflow.json is looked
 * for ahead of the base class's config files, and the feature language read from the chosen config
 * file becomes the project's default. The project kind is SpecFlow when the project XML text
 * contains that word, and DotNetProj otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Projects
{
    public class SpecFlowProjectReader : DotNetProjectReader
    {
        public SpecFlowProjectReader()
        {
        }

        public SpecFlowProjectReader(IBelroDorTracer tracer)
            : base(tracer)
        {
        }

        protected override DotNetBddProject CreateBddProject(string projectFilePath, string projectFolder, string projectName, string defaultNamespace, string configurationFile, string assemblyName, string codeExtension, List<DotNetProjectSourceFile> testContainerFiles, XDocument projectXmlDocument)
        {
            // The loader returns settings even for a missing file, so the language passed on may
            // be null in that case.
            var configurationSettings = LoadSpecFlowConfiguration(configurationFile);

            return new DotNetBddProject(GetIsSpecFlowProject(projectXmlDocument) ? "SpecFlow" : "DotNetProj", projectFolder, projectName, defaultNamespace, assemblyName, codeExtension, projectFilePath, testContainerFiles, configurationSettings?.DefaultFeatureLanguage);
        }

        /// <summary>
        /// The check is a case-sensitive substring search over the whole XML text. Any element,
        /// attribute or path containing SpecFlow counts, while lowercase specflow does not.
        /// </summary>
        private bool GetIsSpecFlowProject(XDocument projectXmlDocument)
        {
            //At this point we assume the IsSpecFlowProject usually means that there is a reference to the specflow assembly,
            // so we do a quick-and-dirty determination here. 
            return projectXmlDocument.ToString().Contains("SpecFlow");
        }

        protected override IEnumerable<string> FindConfigFiles(XDocument projectXmlDocument, bool newProjectSystem, string projectFolder)
        {
            // The iterator runs lazily, and the specflow.json lookup always comes first, before
            // anything the base class yields.
            yield return GetJsonConfigFile(projectXmlDocument, newProjectSystem, projectFolder);
            foreach (string file in base.FindConfigFiles(projectXmlDocument, newProjectSystem, projectFolder))
            {
                yield return file;
            }
        }

        private string GetJsonConfigFile(XDocument projectXmlDocument, bool newProjectSystem, string projectFolder)
        {
            return FindFile(projectXmlDocument, newProjectSystem, projectFolder, "specflow.json", ContentLikeActions);
        }

        private SpecFlowConfigurationSettings LoadSpecFlowConfiguration(string configurationFile)
        {
            var _specFlowConfigurationLoader = new SpecFlowConfigurationLoader();
            return _specFlowConfigurationLoader.LoadSpecFlowConfiguration(configurationFile);
        }

        protected override string[] GetLocalTestContainerActions()
        {
            return ContentLikeActions;
        }

        protected override string GetFileType(string fileName)
        {
            return "Gherkin";
        }

        protected override bool IsLocalTestContainerFile(string fileName)
        {
            return fileName.EndsWith(".feature", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
