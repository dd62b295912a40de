/*
 * Parses an MSBuild project file into a DotNetSyncProject. ReadProject loads the XML and decides
 * whether it is SDK-style. ReadProjectFileDetails then collects the name, root namespace, assembly
 * name, code extension, app.config path and source documents sorted by relative path, and passes
 * them to the subclass factory. Items are found by action element name, and their Include or
 * Update path is used as written or expanded as a glob against the project folder. Subclasses
 * choose which actions and file names count as source documents and what type each one gets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BelroDor.IO;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Projects
{
    public abstract class DotNetProjectReader : IDotNetProjectReader
    {
        protected readonly IBelroDorTracer Tracer;
        protected readonly IFileSystem FileSystem;

        /// <summary>
        /// One project item resolved to a file name. Element is the XML item it came from, or null
        /// for files picked up by the folder scan of SDK-style projects.
        /// </summary>
        private class FileNode
        {
            public FileNode(XElement element, string fileName, bool isWildcardSpec)
            {
                Element = element;
                FileName = fileName;
                IsWildcardSpec = isWildcardSpec;
            }
            public XElement Element { get; }

            public string FileName { get; }

            public bool IsWildcardSpec { get; }

        }

        protected abstract DotNetSyncProject CreateSyncProject(string projectFilePath, string projectFolder, string projectName, string defaultNamespace, string configurationFile, string assemblyName, string codeExtension, List<DotNetProjectSourceFile> sourceDocumentFiles, XDocument projectXmlDocument);

        protected DotNetProjectReader(IBelroDorTracer tracer, IFileSystem fileSystem)
        {
            Tracer = tracer;
            FileSystem = fileSystem;
        }

        public DotNetSyncProject ReadProject(string projectFilePath)
        {
            string projectFolder = Path.GetDirectoryName(projectFilePath);

            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (var projFileStream = FileSystem.File.Open(projectFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                XDocument xDocument = XDocument.Load(projFileStream);
                bool newProjectSystem = IsNewProjectSystem(xDocument);
                return ReadProjectFileDetails(projectFilePath, xDocument, newProjectSystem, projectFolder);
            }
        }

        protected virtual DotNetSyncProject ReadProjectFileDetails(string projectFilePath, XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            string projectName = Path.GetFileNameWithoutExtension(projectFilePath);
            // Without a RootNamespace or AssemblyName element the project file name is used; for
            // example, 'Specs.csproj' gives 'Specs' for both.
            string defaultNamespace = LoadDefaultNamespace(xDocument, newProjectSystem) ?? projectName;
            string assemblyName = LoadAssemblyName(xDocument, newProjectSystem) ?? projectName;
            string codeExtension = LoadCodeExtension(projectFilePath);

            string configurationFile = FindConfigFile(xDocument, newProjectSystem, projectFolder);

            // Sorting by relative path with FilePathComparer gives a stable order, independent of
            // the item order in the XML and of the folder enumeration.
            List<DotNetProjectSourceFile> sourceDocumentFiles = GetSourceDocumentFiles(xDocument, newProjectSystem, projectFolder).OrderBy(f => f.ProjectRelativePath, FilePathComparer.Instance).ToList();

            return CreateSyncProject(projectFilePath, projectFolder, projectName, defaultNamespace, configurationFile, assemblyName, codeExtension, sourceDocumentFiles, xDocument);
        }

        protected virtual string FindConfigFile(XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            // Only the first candidate is used, so subclasses that override FindConfigFiles
            // control both the candidates and their priority.
            return FindConfigFiles(xDocument, newProjectSystem, projectFolder).FirstOrDefault();
        }

        protected virtual IEnumerable<string> FindConfigFiles(XDocument projectXmlDocument, bool newProjectSystem, string projectFolder)
        {
            var appConfigFile = GetAppConfigFile(projectXmlDocument, newProjectSystem, projectFolder);
            if (appConfigFile != null)
            {
                yield return appConfigFile;
            }
        }

        private string GetAppConfigFile(XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            // Matched case-insensitively against the whole item path among Content and None items,
            // so an entry such as 'Config\app.config' does not match.
            return FindFile(xDocument, newProjectSystem, projectFolder, "app.config", ContentLikeActions);
        }

        private string LoadCodeExtension(string projectFilePath)
        {
            var ext = Path.GetExtension(projectFilePath);
            // '.vbproj' in any letter case gives '.vb'; every other extension gives '.cs'.
            if (string.Equals(".vbproj", ext, StringComparison.OrdinalIgnoreCase))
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

        private string GetMsBuildProperty(XDocument xDocument, bool newProjectSystem, string propertyName)
        {
            // When the property appears more than once, e.g. in two conditional PropertyGroups,
            // the first occurrence is used.
            var element = xDocument.Descendants(GetNameWithNamespace(propertyName, newProjectSystem)).FirstOrDefault();
            return element?.Value;
        }

        protected bool IsNewProjectSystem(XDocument xDocument)
        {
            // A document without a root element is treated as a legacy project.
            if (xDocument.Root != null)
            {
                // SDK-style is recognised by an Sdk attribute on the root element or on a
                // top-level Import element.
                if (xDocument.Root.Attribute("Sdk") != null)
                    return true;
                return xDocument.Root
                    .Elements("Import")
                    .Where(e => e.HasAttributes)
                    .Attributes("Sdk").Any();
            }
            return false;
        }

        protected string FindFile(XDocument xDocument, bool newProjectSystem, string projectFolder, string fileName, string[] compileActions)
        {
            // Returns the first item path equal to fileName ignoring case, or null if there is
            // none.
            return GetFiles(xDocument, newProjectSystem, projectFolder, compileActions)
                .Select(node => node.FileName)
                .FirstOrDefault(f => f.Equals(fileName, System.StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<XElement> GetNodes(XDocument xDocument, bool newProjectSystem, params string[] compileActions)
        {
            if (compileActions == null)
                throw new ArgumentNullException(nameof(compileActions));
            if (compileActions.Length == 0)
                throw new ArgumentException("Value cannot be an empty collection.", nameof(compileActions));

            IEnumerable<XElement> nodes = Enumerable.Empty<XElement>();
            foreach (string compileAction in compileActions)
            {
                // Descendants searches at any depth, so items inside conditional or nested
                // ItemGroups are found too.
                IEnumerable<XElement> compileNodes = xDocument.Descendants(GetNameWithNamespace(compileAction, newProjectSystem));
                // Union drops elements already collected, for example when the same action is
                // passed twice; the query is deferred and runs when the result is enumerated.
                nodes = nodes.Union(compileNodes);
            }

            return nodes;
        }

        private IEnumerable<FileNode> GetFiles(XDocument xDocument, bool newProjectSystem, string projectFolder, params string[] compileActions)
        {
            var nodes = GetNodes(xDocument, newProjectSystem, compileActions);
            var files = new List<FileNode>();
            foreach (XElement element in nodes)
            {
                string include = element.Attribute("Include")?.Value;
                string update = element.Attribute("Update")?.Value;

                // Items with neither Include nor Update, such as entries that only carry Remove,
                // are skipped.
                if (string.IsNullOrWhiteSpace(include) && string.IsNullOrWhiteSpace(update))
                    continue;
                // Update takes precedence over Include when both are present.
                string path = string.IsNullOrWhiteSpace(update) ? include : update;

                path = Path.SanitizeDirectorySeparatorChar(path);

                // A glob is expanded against the project folder and each match is flagged as a
                // wildcard entry; a pattern that fails to expand adds nothing.
                if (FileSystem.GlobMatcher.IsGlob(path))
                {
                    List<string> fsFiles = GetFilesFromFolder(projectFolder, path);
                    files.AddRange(fsFiles.Select(f => new FileNode(element, f, isWildcardSpec: true)));
                    continue;
                }

                files.Add(new FileNode(element, path, isWildcardSpec: false));
            }

            // SDK-style projects include files implicitly, so every file under the project folder
            // that does not end with an already collected name is added as a wildcard entry with
            // no XML element.
            if (newProjectSystem)
            {
                var directoryFiles = FileSystem.Directory.EnumerateFiles(projectFolder, "*", System.IO.SearchOption.AllDirectories);
                foreach (var file in directoryFiles)
                {
                    if (files.Any(i => file.EndsWith(i.FileName)))
                        continue;
                    // The project folder text is removed and leading separators are trimmed; for
                    // example, '/p/Features/A.feature' under '/p' becomes 'Features/A.feature'.
                    var relFilename = file.Replace(projectFolder, "").Trim('\\').Trim(Path.DirectorySeparatorChar);
                    files.Add(new FileNode(null, relFilename, true));
                }
            }

            return files;
        }

        public List<string> GetFilesFromFolder(string projectFolder, string path)
        {
            // A non-glob path is returned as the only entry, and its existence is not checked.
            if (!FileSystem.GlobMatcher.IsGlob(path))
                return new List<string>(1) { path };

            try
            {
                return FileSystem.GlobMatcher.GetFiles(projectFolder, path, false, true).ToList();
            }
            catch (Exception ex)
            {
                // An invalid pattern is logged and treated as matching nothing, so one bad include
                // does not stop the load.
                Tracer.LogVerbose($"Invalid project file include pattern: {path}. Ignored. Error: {ex.Message}");
                return new List<string>();
            }
        }

        private IEnumerable<DotNetProjectSourceFile> GetSourceDocumentFiles(XDocument xDocument, bool newProjectSystem, string projectFolder)
        {
            var sourceDocumentFileNodes = GetFiles(xDocument, newProjectSystem, projectFolder, GetSourceDocumentActions());

            var sourceDocumentFiles = new List<DotNetProjectSourceFile>();
            foreach (FileNode node in sourceDocumentFileNodes)
            {
                // Files the subclass does not accept as source documents are dropped here, and
                // that includes the implicitly added folder files.
                if (!IsSourceDocumentFile(node.FileName))
                    continue;

                string customNamespace = null;
                // CustomToolNamespace is read from the item's metadata; implicit files have no
                // element and therefore no custom namespace.
                if (node.Element != null)
                    customNamespace = node.Element.Descendants(GetNameWithNamespace("CustomToolNamespace", newProjectSystem)).FirstOrDefault()?.Value;

                sourceDocumentFiles.Add(CreateSourceFile(node.FileName, node.IsWildcardSpec, customNamespace, node.Element));
            }

            return sourceDocumentFiles;
        }

        /// <summary>
        /// Override point for subclasses that need more from the item element when they build a
        /// source file.
        /// </summary>
        protected virtual DotNetProjectSourceFile CreateSourceFile(string fileName, bool isWildcardSpec, string customNamespace, XElement nodeElement)
        {
            return new DotNetProjectSourceFile(fileName, GetFileType(fileName), isWildcardSpec, generatorCustomNamespace: customNamespace);
        }

        protected abstract string[] GetSourceDocumentActions();
        protected abstract string GetFileType(string fileName);
        protected abstract bool IsSourceDocumentFile(string fileName);

        /// <summary>
        /// Legacy project files put every element in the MSBuild 2003 XML namespace, while
        /// SDK-style files use none, so every lookup has to use the matching XName.
        /// </summary>
        private XName GetNameWithNamespace(string localName, bool newProjectSystem)
        {
            if (newProjectSystem)
                return XName.Get(localName);
            return XName.Get(localName, "http://schemas.microsoft.com/developer/msbuild/2003");
        }

        /// <summary>
        /// Item actions searched when looking for non-compiled files such as app.config.
        /// </summary>
        protected static string[] ContentLikeActions = new string[] { "Content", "None" };
    }
}
