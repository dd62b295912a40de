/*
 * Reads a .csproj or .vbproj XML file into a DotNetBddProject. ReadProject loads the XML and
 * decides whether it is an SDK-style project. ReadProjectFileDetails then pulls the namespace,
 * assembly name, code extension, config file and test container files from it. Item elements are
 * gathered by build action in GetNodes and turned into relative paths in GetFiles, which expands
 * wildcard includes against the disk and, for SDK-style projects, also adds every other file under
 * the project folder. Subclasses decide which actions and files count as test containers, assign
 * each file its type, and build the final project object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BelroDor.AzureDevOps.Tracing;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.FileSystemGlobbing.Abstractions;

namespace BelroDor.AzureDevOps.Projects
{
    public abstract class DotNetProjectReader : IDotNetProjectReader
    {
        /// <summary>
        /// Null when the parameterless constructor is used; GetFilesFromFolder checks for null
        /// before logging.
        /// </summary>
        protected readonly IBelroDorTracer _tracer;

        protected DotNetProjectReader()
        {
        }

        protected DotNetProjectReader(IBelroDorTracer tracer)
        {
            _tracer = tracer;
        }

        protected abstract DotNetBddProject CreateBddProject(string projectFilePath, string projectFolder, string projectName,
            string defaultNamespace, string configurationFile, string assemblyName, string codeExtension, List<DotNetProjectSourceFile> testContainerFiles, XDocument projectXmlDocument);

        /// <summary>
        /// Build actions searched when looking for app.config.
        /// </summary>
        protected static string[] ContentLikeActions = { "Content", "None" };

        protected abstract string[] GetLocalTestContainerActions();

        protected abstract string GetFileType(string fileName);

        protected abstract bool IsLocalTestContainerFile(string fileName);

        public DotNetBddProject ReadProject(string projectFilePath)
        {
            string projectFolder = Path.GetDirectoryName(projectFilePath);

            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (var fs =
                new FileStream(projectFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var xDocument = XDocument.Load(fs);
                
                bool newProjectSystem = IsNewProjectSystem(xDocument);

                // The project-system flag is computed once and passed to every lookup, because it
                // selects the XML namespace.
                return ReadProjectFileDetails(projectFilePath, xDocument, newProjectSystem, projectFolder);
            }            
        }

        protected virtual DotNetBddProject ReadProjectFileDetails(string projectFilePath, XDocument xDocument,
            bool newProjectSystem, string projectFolder)
        {
            var projectName = Path.GetFileNameWithoutExtension(projectFilePath);
            // RootNamespace and AssemblyName fall back to the file name without extension, so
            // Specs.csproj gives Specs.
            var defaultNamespace = LoadDefaultNamespace(xDocument, newProjectSystem) ?? projectName;
            var assemblyName = LoadAssemblyName(xDocument, newProjectSystem) ?? projectName;
            var codeExtension = LoadCodeExtension(projectFilePath);
            // Null when no app.config item is listed.
            var configurationFile = FindConfigFile(xDocument, newProjectSystem, projectFolder);

            // ToList makes the folder scans run once and gives a list the project object can keep.
            var localTestContainerFiles = GetLocalTestContainerFiles(xDocument, newProjectSystem, projectFolder).ToList();

            return CreateBddProject(projectFilePath, projectFolder, projectName, defaultNamespace, configurationFile,
                assemblyName, codeExtension, localTestContainerFiles, xDocument);
        }

        protected virtual string FindConfigFile(XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            // Takes the first candidate; the base list yields only the app.config lookup, which
            // may itself be null.
            return FindConfigFiles(xDocument, newProjectSystem, projectFolder).FirstOrDefault();
        }

        protected virtual IEnumerable<string> FindConfigFiles(XDocument projectXmlDocument,
            bool newProjectSystem, string projectFolder)
        {
            yield return GetAppConfigFile(projectXmlDocument, newProjectSystem, projectFolder);
        }

        private string GetAppConfigFile(XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            return FindFile(xDocument, newProjectSystem, projectFolder, "app.config", ContentLikeActions);
        }

        private string LoadCodeExtension(string projectFilePath)
        {
            string extension = Path.GetExtension(projectFilePath);
            // Only .vbproj maps to Visual Basic; every other extension, including .fsproj, is
            // treated as C#.
            if (".vbproj".Equals(extension, StringComparison.OrdinalIgnoreCase))
                return ".vb";

            return ".cs";
        }

        private string LoadDefaultNamespace(XDocument xDocument, bool newProjectSystem)
        {
            return GetMsBuildProperty(xDocument, newProjectSystem, "RootNamespace");
        }

        private string LoadAssemblyName(XDocument xDocument, bool newProjectSystem)
        {
            return GetMsBuildProperty(xDocument, newProjectSystem, "AssemblyName");
        }

        /// <summary>
        /// When the property appears more than once anywhere in the file, e.g. in two conditional
        /// PropertyGroups, the first occurrence is used. A missing property gives null.
        /// </summary>
        private string GetMsBuildProperty(XDocument xDocument, bool newProjectSystem, string propertyName)
        {
            // Old-style projects put every element in the MSBuild 2003 namespace, so the lookup
            // name must carry that namespace or nothing matches.
            var descendants = xDocument.Descendants(GetNameWithNamespace(propertyName, newProjectSystem));
            var singleProp = descendants.FirstOrDefault();
            var value = singleProp?.Value;
            return value;
        }

        /// <summary>
        /// A document without a root element counts as old-style.
        /// </summary>
        protected bool IsNewProjectSystem(XDocument xDocument)
        {
            // .NET Core has a Sdk attribute on the Project element
            if (xDocument.Root != null)
            {
                if (xDocument.Root.Attribute("Sdk") is null)
                {
                    // We can also have an import as a second element that has an attribute Sdk.
                    return
                        xDocument
                            .Root
                            .Elements("Import")
                            .Where(e => e.HasAttributes)
                            .Attributes("Sdk")
                            .Any();
                }

                return true;
            }

            return false;
        }

        protected string FindFile(XDocument xDocument, bool newProjectSystem, string projectFolder, string fileName, string[] compileActions)
        {
            // Compares the whole project-relative path, ignoring case, so an app.config inside a
            // subfolder, such as Config\app.config, is not found.
            var fileFiles = GetFiles(xDocument, newProjectSystem, projectFolder, compileActions);
            var file =
                fileFiles
                    .Select(node => node.FileName)
                    .FirstOrDefault(f => f.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            return file;
        }

        private IEnumerable<XElement> GetNodes(XDocument xDocument, bool newProjectSystem, params string[] compileActions)
        {
            // Callers must pass at least one action; a null or empty list throws.
            if (compileActions == null) throw new ArgumentNullException(nameof(compileActions));
            if (compileActions.Length == 0) throw new ArgumentException("Value cannot be an empty collection.", nameof(compileActions));

            var localSchemaFileNodes = Enumerable.Empty<XElement>();
            foreach (var action in compileActions)
            {
                var actionFileNodes = xDocument.Descendants(GetNameWithNamespace(action, newProjectSystem));
                // Union drops elements that were already collected, so no element is listed twice.
                localSchemaFileNodes = localSchemaFileNodes.Union(actionFileNodes);
            }

            return localSchemaFileNodes;
        }

        /// <summary>
        /// Returns one FileNode per path and keeps the XML element so later steps can read its
        /// metadata. Wildcard matches and scanned files are flagged IsWildcardSpec.
        /// </summary>
        private IEnumerable<FileNode> GetFiles(XDocument xDocument, bool newProjectSystem, string projectFolder, params string[] compileActions)
        {
            var xElements = GetNodes(xDocument, newProjectSystem, compileActions);
            var result = new List<FileNode>();
            foreach (var element in xElements)
            {
                var xAttr = element.Attribute("Include")?.Value;
                // Some implementations include files in .netcore uses "Update" instead of "Include".
                var xUpd = element.Attribute("Update")?.Value;
                if (!string.IsNullOrWhiteSpace(xAttr) || !string.IsNullOrWhiteSpace(xUpd))
                {
                    // Update wins over Include when both are set; elements with neither attribute
                    // are skipped.
                    var filepath = string.IsNullOrWhiteSpace(xUpd) ? xAttr : xUpd;
                    // Replace all "wrong" path delimiter with the one appropriate for the current platform.
                    // This is especially needed for cross-platform operation of an executable compiled for 
                    // .netframework which references path delimiters as "\" instead of swapping via either
                    // <base. path="" /> or via Microsofts documentation: 
                    // https://docs.microsoft.com/en-us/dotnet/api/system.io.path.directoryseparatorchar?view=netcore-3.1
                    filepath = SanitizeDirectorySeparatorChar(filepath);

                    // A pattern such as Features\**\*.feature becomes one node per matched file,
                    // and all of them point at the same element.
                    if (filepath.Contains("*"))
                    {
                        var files = GetFilesFromFolder(projectFolder, filepath);
                        result.AddRange(files.Select(f => new FileNode(element, f, true)));
                    }
                    else
                    {
                        result.Add(new FileNode(element, filepath, false));
                    }
                }
            }
            if (newProjectSystem)
            {
                // Get all other files also that are not in the already existing fileList
                foreach (var file in Directory.EnumerateFiles(projectFolder, "*", SearchOption.AllDirectories))
                {
                    // Suffix match against the paths already collected; a file whose path ends
                    // with one of them is not added again.
                    if (!result.Any(i => file.EndsWith(i.FileName)))
                    {
                        // Removes the project folder from the absolute path and trims separators
                        // at both ends. This gives a relative path such as Features\Login.feature,
                        // with no XML element.
                        var include = file.Replace(projectFolder, "").Trim(new[] { '\\' }).Trim(new[] { Path.DirectorySeparatorChar });
                        result.Add(new FileNode(null, include, true));
                    }
                }
            }
            return result;
        }

        private static string SanitizeDirectorySeparatorChar(string path)
        {
            // Both slash kinds become the platform separator, so Features\a.feature and
            // Features/a.feature end up identical.
            return path.Replace("\\", $"{Path.DirectorySeparatorChar}").Replace("/", $"{Path.DirectorySeparatorChar}");
        }

        // The given path is checked for globbing and the files are then return from the given globbing path.
        public List<string> GetFilesFromFolder(string projectFolder, string path)
        {
            // A plain path is returned unchanged as a one-item list, without checking that the
            // file exists.
            if (!path.Contains("*"))
            {
                return new List<string>() { path };
            }
            try
            {
                // Matching ignores case and is rooted at the project folder, so results are
                // relative to that folder.
                var fileMatcher = new Matcher(StringComparison.OrdinalIgnoreCase);
                fileMatcher.AddInclude(path);
                var sf = new DirectoryInfoWrapper(new DirectoryInfo(projectFolder));
                var res = fileMatcher.Execute(sf);
                if (!res.HasMatches)
                {
                    return new List<string>();
                }
                else
                {
                    // Matched paths get the same separator conversion as listed paths, so both
                    // kinds compare alike.
                    return res.Files.Select(fm => SanitizeDirectorySeparatorChar(fm.Path)).ToList();
                }
            }
            catch(Exception e)
            {
                // A malformed pattern is logged and yields no files instead of failing the whole
                // read.
                _tracer?.LogVerbose($"Invalid project file include pattern: {path}. Ignored. Error: {e.Message}");
                return new List<string>();
            }
        }

        private IEnumerable<DotNetProjectSourceFile> GetLocalTestContainerFiles(XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            // The subclass supplies which build actions to search.
            var localSchemaBindingFiles = GetFiles(xDocument, newProjectSystem, projectFolder, GetLocalTestContainerActions());
            var localTestContainerFiles = new List<DotNetProjectSourceFile>();
            foreach(var localSchemaBindingFile in localSchemaBindingFiles)
            {
                // The subclass filter by file name runs after all actions and scans are combined.
                if (IsLocalTestContainerFile(localSchemaBindingFile.FileName))
                {
                    string designTimeGenerator = null;
                    string customNamespace = null;
                    // Files found by the folder scan have no element, so their generator and
                    // custom namespace stay null.
                    if (localSchemaBindingFile.Element != null)
                    {
                        // Only the first Generator and first CustomToolNamespace under the item
                        // element are read.
                        designTimeGenerator =
                            localSchemaBindingFile.Element.Descendants(GetNameWithNamespace("Generator",
                                newProjectSystem))
                                .FirstOrDefault()
                                ?.Value;
                        customNamespace =
                            localSchemaBindingFile.Element.Descendants(GetNameWithNamespace("CustomToolNamespace",
                                newProjectSystem)).FirstOrDefault()?.Value;
                    }

                    localTestContainerFiles.Add(CreateSourceFile(localSchemaBindingFile.FileName,
                        localSchemaBindingFile.IsWildcardSpec, designTimeGenerator, customNamespace, localSchemaBindingFile.Element));
                }
            }
            return localTestContainerFiles;
        }

        /// <summary>
        /// Intermediate result of GetFiles: the relative path, the item element it came from, and
        /// whether it came from a pattern or a scan.
        /// </summary>
        private class FileNode
        {
            public XElement Element { get; }
            public string FileName { get; }
            public bool IsWildcardSpec { get; }
            public FileNode(XElement element, string fileName, bool isWildcardSpec)
            {
                Element = element;
                FileName = fileName;
                IsWildcardSpec = isWildcardSpec;
            }
        }

        /// <summary>
        /// Override point for subclasses that need a richer source file type; the item element is
        /// passed in but not used here.
        /// </summary>
        protected virtual DotNetProjectSourceFile CreateSourceFile(string fileName, bool isWildcardSpec,
            string designTimeGenerator, string customNamespace, XElement nodeElement)
        {
            return new DotNetProjectSourceFile(fileName, GetFileType(fileName), isWildcardSpec,
                designTimeGenerator, customNamespace);
        }

        private XName GetNameWithNamespace(string localName, bool newProjectSystem)
        {
            // SDK-style projects use no XML namespace on their elements.
            if (newProjectSystem)
                return XName.Get(localName);

            return XName.Get(localName, "http://schemas.microsoft.com/developer/msbuild/2003");
        }
    }
}
