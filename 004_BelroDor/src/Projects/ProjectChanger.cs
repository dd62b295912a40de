/*
 * Edits a .NET project file held in memory as XML. The constructor reads the file once, AddFile
 * inserts item elements (and, with a generator, a companion generated Compile item), and Save
 * writes the document back only if something changed. A new item goes into the item group that
 * already holds the last element of the same action. If there is none, it goes into a new
 * ItemGroup placed after the last ItemGroup or PropertyGroup.
 */
using BelroDor.Utils;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace BelroDor.Projects
{
    /// <summary>
    /// Allows to modify a .NET project file.
    /// </summary>
    public class ProjectChanger
    {
        private readonly XDocument _projXml;
        private readonly string _projectFilePath;
        /// <summary>
        /// Set by AddFile when it adds an element and cleared by Save, so Save does not rewrite an
        /// unchanged file.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectChanger"/> class.
        /// </summary>
        /// <param name="projectFilePath">The project file path.</param>
        public ProjectChanger(string projectFilePath)
        {
            _projectFilePath = projectFilePath;
            _projXml = Load(projectFilePath);
            _isDirty = false;
        }

        private XDocument Load(string path)
        {
            using (var reader = new StreamReader(path))
            {
                return XDocument.Load(reader);
            }
        }

        private void Save(XDocument xDoc, string path)
        {
            // Overwrites the project file (append is false) and writes it as UTF-8.
            using (var writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                xDoc.Save(writer);
            }
        }

        private XElement CreateElement(string simpleName, object content)
        {
            // Prefixes the name with XDocumentExtentions.DefaultNamespace, so the new element is
            // created under that namespace rather than with a bare name.
            return new XElement($"{XDocumentExtentions.DefaultNamespace}{simpleName}", content);
        }

        /// <summary>
        /// Creates the element.
        /// </summary>
        /// <param name="simpleName">The simple name of the element.</param>
        public static XElement CreateElement(string simpleName)
        {
            return new XElement($"{XDocumentExtentions.DefaultNamespace}{simpleName}");
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            // Nothing has been added since loading or since the last save, so the file is left
            // untouched.
            if (!_isDirty) return;

            Save(_projXml, _projectFilePath);
            _isDirty = false;
        }

        /// <summary>
        /// Adds the file.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="action">The action.</param>
        /// <param name="generator">The generator.</param>
        /// <param name="generatedFileExtension">The generated file extension.</param>
        public void AddFile(string filePath, string action, string generator = null, string generatedFileExtension = ".cs")
        {
            // check if there is a file already
            if (_projXml.DescendantsSimple(action).Any(ae => ae.Attribute("Include")?.Value == filePath)) return;

            _isDirty = true;

            var fileItemGroupElm = CreateActionElm(filePath, action);

            if (generator != null)
            {
                // Example: filePath "Features\Calc.feature" gives generated file
                // "Features\Calc.feature.cs", LastGenOutput "Calc.feature.cs" and DependentUpon
                // "Calc.feature".
                var generatedFileName = filePath + generatedFileExtension;
                fileItemGroupElm.Add(CreateElement("Generator", generator));
                fileItemGroupElm.Add(CreateElement("LastGenOutput", Path.GetFileName(generatedFileName)));

                var depFileItemGroupElm = CreateActionElm(generatedFileName, "Compile");
                depFileItemGroupElm.Add(CreateElement("AutoGen", "True"));
                depFileItemGroupElm.Add(CreateElement("DesignTime", "True"));
                depFileItemGroupElm.Add(CreateElement("DependentUpon", Path.GetFileName(filePath)));
            }
        }

        private XElement CreateActionElm(string filePath, string action)
        {
            // Reusing the parent of the last element with this action keeps items of one kind
            // together in one ItemGroup.
            var existingActionElm = _projXml.DescendantsSimple(action).LastOrDefault();
            XElement itemGroupElm;
            if (existingActionElm != null)
            {
                itemGroupElm = existingActionElm.Parent;
            }
            else
            {
                itemGroupElm = CreateElement("ItemGroup");

                // With no item of this action yet, the new ItemGroup goes after the last
                // ItemGroup, or else after the last PropertyGroup. A file with neither makes
                // AddFile throw.
                var itemGroup = _projXml.DescendantsSimple("ItemGroup").LastOrDefault()
                                ?? _projXml.DescendantsSimple("PropertyGroup").LastOrDefault();
                if (itemGroup == null)
                    throw new BelroDorException(ErrorCode.ProjectUnableToAddFileReferenceToProject,
                        $"Unable to add file reference to the project file. No <ItemGroup> or <PropertyGroup> element found.");

                itemGroup.AddAfterSelf(itemGroupElm);
            }

            var itemElm = CreateElement(action);
            itemElm.SetAttributeValue("Include", filePath);
            itemGroupElm.Add(itemElm);
            return itemElm;
        }
    }
}
