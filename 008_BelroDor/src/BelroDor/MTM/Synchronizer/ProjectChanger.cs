/*
 * Edits an MSBuild project file in memory and writes it back. The constructor loads the XML once.
 * AddFile appends an item element to the ItemGroup that holds the last element of that item type,
 * or to a new ItemGroup placed after the last ItemGroup or PropertyGroup. For generated files it
 * also adds a dependent Compile item. Save rewrites the file as UTF-8 only when AddFile changed
 * something, so one Save after all additions is enough.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelroDor.MTM.Interfaces;

namespace BelroDor.MTM.Synchronizer
{
    public class ProjectChanger
    {
        private readonly string _projectFilePath;
        private readonly XDocument _projXml;
        /// <summary>
        /// Set only when AddFile adds an element, and cleared after Save writes.
        /// </summary>
        private bool _isDirty;

        public ProjectChanger(string projectFilePath)
        {
            _projectFilePath = projectFilePath;
            _projXml = Load(projectFilePath);
            _isDirty = false;
        }

        private XDocument Load(string path)
        {
            using (var sr = new StreamReader(path))
            {
                return XDocument.Load(sr);
            }
        }

        private void Save(XDocument xDoc, string path)
        {
            using (var sw = new StreamWriter(path, false, Encoding.UTF8))
            {
                xDoc.Save(sw);
            }
        }

        /// <summary>
        /// Uses the "{namespace}name" form that XName parses, with
        /// XDocumentExtentions.DefaultNamespace, so new elements share that namespace.
        /// </summary>
        private XElement CreateElement(string simpleName, object content)
        {
            return new XElement($"{XDocumentExtentions.DefaultNamespace}{simpleName}", content);
        }

        public static XElement CreateElement(string simpleName)
        {
            return new XElement($"{XDocumentExtentions.DefaultNamespace}{simpleName}");
        }

        public void Save()
        {
            // Nothing is written when no file was added, so the project file is left untouched.
            if (!_isDirty) return;
            Save(_projXml, _projectFilePath);
            _isDirty = false;
        }

        public void AddFile(string filePath, string action, string generator = null, string generatedFileExtension = ".cs")
        {
            // Duplicates are skipped by an exact match on Include among elements of the same
            // action; returning here also skips the generated Compile item.
            var alreadyExists = _projXml.DescendantsSimple(action).Any(ae => ae.Attribute("Include")?.Value == filePath);
            if (alreadyExists)
                return;
            _isDirty = true;

            var elm = CreateActionElm(filePath, action);
            if (generator != null)
            {
                // Example: "42.feature" with ".cs" gives "42.feature.cs". The feature element gets
                // Generator and LastGenOutput "42.feature.cs", and a new Compile element gets
                // AutoGen, DesignTime and DependentUpon "42.feature".
                var generatedFileName = filePath + generatedFileExtension;
                elm.Add(CreateElement("Generator", generator));
                elm.Add(CreateElement("LastGenOutput", Path.GetFileName(generatedFileName)));

                var generatedFileElm = CreateActionElm(generatedFileName, "Compile");
                generatedFileElm.Add(CreateElement("AutoGen", "True"));
                generatedFileElm.Add(CreateElement("DesignTime", "True"));
                generatedFileElm.Add(CreateElement("DependentUpon", Path.GetFileName(filePath)));
            }
        }

        private XElement CreateActionElm(string filePath, string action)
        {
            // Keeps new items with existing items of the same type by reusing the parent of the
            // last such element.
            var existingItem = _projXml.DescendantsSimple(action).LastOrDefault();
            XElement itemGroup;
            if (existingItem != null)
            {
                itemGroup = existingItem.Parent;
            }
            else
            {
                itemGroup = CreateElement("ItemGroup");
                // With no element of this type yet, the new ItemGroup goes after the last
                // ItemGroup, or else after the last PropertyGroup; a file with neither throws.
                var positionElement = _projXml.DescendantsSimple("ItemGroup").LastOrDefault() ?? _projXml.DescendantsSimple("PropertyGroup").LastOrDefault();
                if (positionElement == null)
                {
                    throw new BelroDorException("Unable to add file reference to the project file. No <ItemGroup> or <PropertyGroup> element found.");
                }
                positionElement.AddAfterSelf(itemGroup);
            }

            var elm = CreateElement(action);
            elm.SetAttributeValue("Include", filePath);

            itemGroup.Add(elm);

            return elm;
        }
    }
}
