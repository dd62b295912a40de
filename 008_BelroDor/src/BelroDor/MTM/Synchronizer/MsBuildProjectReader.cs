/*
 * Reads an MSBuild project file as plain XML into a MsBuildSpecFlowProject: project settings from
 * its properties and from an optional specflow.json beside it, the feature file list, and two
 * SpecFlow+ package flags. Feature files come from Include attributes ending in .feature, and an
 * SDK-style project without any is scanned on disk instead. MSBuild does not evaluate the file, so
 * conditions and imports are not applied.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Project;

namespace BelroDor.MTM.Synchronizer
{
    /// <summary>
    /// The SpecFlow project model with what the project file says beside the project settings:
    /// its feature files and the SpecFlow+ packages it uses.
    /// </summary>
    public class MsBuildSpecFlowProject : SpecFlowProject
    {
        public List<FeatureFileInput> FeatureFiles { get; } = new List<FeatureFileInput>();
        public bool UsesSpecFlowPlusExcel { get; set; }
        public bool UsesSpecFlowPlusRunner { get; set; }
    }

    /// <summary>
    /// Reads a SpecFlow project from its MSBuild project file: the .feature items it lists (for an
    /// SDK-style project without such items, the .feature files under its folder), the assembly
    /// name and the root namespace.
    /// </summary>
    public static class MsBuildProjectReader
    {
        public static MsBuildSpecFlowProject LoadSpecFlowProjectFromMsBuild(string projectFilePath)
        {
            var projectFolder = Path.GetDirectoryName(Path.GetFullPath(projectFilePath));
            var projectName = Path.GetFileNameWithoutExtension(projectFilePath);
            var projectXml = XDocument.Load(projectFilePath);
            // Property returns the last non-blank value of that element name anywhere in the file;
            // for example, AssemblyName elements "A" then "" yield "A", and with none it returns
            // null, so the project name is used.
            string Property(string name) => projectXml.DescendantsSimple(name).Select(e => e.Value.Trim()).LastOrDefault(v => v.Length > 0);

            var project = new MsBuildSpecFlowProject
            {
                ProjectSettings = new ProjectSettings
                {
                    ProjectFolder = projectFolder,
                    ProjectName = projectName,
                    AssemblyName = Property("AssemblyName") ?? projectName,
                    DefaultNamespace = Property("RootNamespace") ?? projectName,
                    ProjectPlatformSettings = new ProjectPlatformSettings(),
                    ConfigurationHolder = File.Exists(Path.Combine(projectFolder, "specflow.json"))
                        ? new SpecFlowConfigurationHolder(ConfigSource.Json, File.ReadAllText(Path.Combine(projectFolder, "specflow.json")))
                        : new SpecFlowConfigurationHolder()
                }
            };

            // Only children of root children are read, such as ItemGroup items, and every Include
            // attribute counts, including the package references that the flags below test.
            var includes = projectXml.Root.Elements().SelectMany(e => e.Elements())
                .Select(item => item.Attribute("Include")?.Value).Where(include => include != null).ToList();
            var featureFiles = includes.Where(include => include.EndsWith(".feature", System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (!featureFiles.Any() && projectXml.Root.Attribute("Sdk") != null)
            {
                // Paths become relative to the project folder, and only the top-level bin and obj
                // folders are skipped.
                featureFiles = Directory.GetFiles(projectFolder, "*.feature", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(projectFolder, f))
                    .Where(f => !f.StartsWith("bin" + Path.DirectorySeparatorChar) && !f.StartsWith("obj" + Path.DirectorySeparatorChar))
                    .ToList();
            }
            // Backslashes become the platform separator, so Features\A.feature becomes
            // Features/A.feature on Linux.
            project.FeatureFiles.AddRange(featureFiles.Select(f => new FeatureFileInput(f.Replace('\\', Path.DirectorySeparatorChar))));
            // Both flags use case-sensitive prefix tests on any Include value.
            project.UsesSpecFlowPlusExcel = includes.Any(i => i.StartsWith("SpecFlow.Plus.Excel"));
            project.UsesSpecFlowPlusRunner = includes.Any(i => i.StartsWith("SpecRun"));
            return project;
        }
    }
}
