/*
 * Extends the .NET project reader for Gherkin-based projects. It adds the JSON configuration file
 * names to the configuration search and treats content-like items ending in .feature as source
 * documents. CreateSyncProject then builds the sync project, taking its type from the package
 * references in the project XML and its default feature language from the configuration file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelroDor.IO;
using BelroDor.Tracing;

namespace BelroDor.Projects
{
    /// <summary>
    /// Reads a SpecFlow or Reqnroll .NET project: its feature files and, from its configuration file
    /// (reqnroll.json, specflow.json or App.config), the default feature language. A project that
    /// references a Reqnroll package is a Reqnroll project, any other a SpecFlow project.
    /// </summary>
    public class DotNetBddProjectReader : DotNetProjectReader
    {
        private static readonly string[] ConfigFileNames =
        {
            ReqnrollConfigurationLoader.ReqnrollJsonConfigFileName,
            SpecFlowConfigurationLoader.SpecFlowJsonConfigFileName
        };

        public DotNetBddProjectReader(IBelroDorTracer tracer, IFileSystem fileSystem) : base(tracer, fileSystem)
        {
        }

        protected override IEnumerable<string> FindConfigFiles(XDocument projectXmlDocument, bool newProjectSystem, string projectFolder)
        {
            // JSON names are tried in array order, Reqnroll before SpecFlow, and both are yielded
            // ahead of whatever the base reader finds.
            foreach (var configFileName in ConfigFileNames)
            {
                var configFile = FindFile(projectXmlDocument, newProjectSystem, projectFolder, configFileName, ContentLikeActions);
                if (configFile != null)
                    yield return configFile;
            }

            foreach (var appConfigFile in base.FindConfigFiles(projectXmlDocument, newProjectSystem, projectFolder))
                yield return appConfigFile;
        }

        protected override DotNetSyncProject CreateSyncProject(string projectFilePath, string projectFolder, string projectName, string defaultNamespace, string configurationFile,
            string assemblyName, string codeExtension, List<DotNetProjectSourceFile> sourceDocumentFiles, XDocument projectXmlDocument)
        {
            // With no configuration file the default feature language is null; a file that is
            // present is loaded with the Reqnroll loader.
            var configuration = configurationFile == null
                ? null
                : new ReqnrollConfigurationLoader().LoadConfiguration(Path.Combine(projectFolder, configurationFile), FileSystem);
            var type = IsReqnrollProject(projectXmlDocument) ? "Reqnroll" : "SpecFlow";
            return new DotNetSyncProject(type, projectFolder, projectName, defaultNamespace, assemblyName, codeExtension, projectFilePath, FileSystem,
                sourceDocumentFiles, configuration?.DefaultFeatureLanguage);
        }

        private static bool IsReqnrollProject(XDocument projectXmlDocument)
        {
            // LocalName ignores the XML namespace, so project files with and without an MSBuild
            // namespace both match. An Include such as "Reqnroll.NUnit" or "reqnroll" counts,
            // while an element without Include yields null and so false.
            return projectXmlDocument.Descendants()
                .Where(e => e.Name.LocalName == "PackageReference" || e.Name.LocalName == "Reference")
                .Any(e => e.Attribute("Include")?.Value.StartsWith("Reqnroll", StringComparison.OrdinalIgnoreCase) == true);
        }

        protected override string[] GetSourceDocumentActions() => ContentLikeActions;

        protected override string GetFileType(string fileName) => "Gherkin";

        /// <summary>
        /// The check ignores case, so "Login.FEATURE" is a source document too.
        /// </summary>
        protected override bool IsSourceDocumentFile(string fileName) =>
            fileName.EndsWith(".feature", StringComparison.OrdinalIgnoreCase);
    }
}
