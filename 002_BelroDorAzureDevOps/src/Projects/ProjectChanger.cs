/*
 * Edits a .NET project file in memory and writes it back. The XML is loaded once in the
 * constructor, and AddFile inserts item elements next to existing items of the same build action.
 * Save writes the file only when an AddFile call actually changed something, so callers must call
 * Save for any change to reach the disk.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Projects
{
    public class ProjectChanger
    {
        private readonly string _projectFilePath;
        private readonly XDocument _projXml;
        /// <summary>
        /// Set by AddFile when an element is added and cleared after saving.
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
            using (var tr = new StreamReader(path))
            {
                return XDocument.Load(tr);
            }
        }

        private void Save(XDocument xDoc, string path)
        {
            // Overwrites the whole file as UTF-8.
            using (var tw = new StreamWriter(path, false, Encoding.UTF8))
            {
                xDoc.Save(tw);
            }

        }

        private XElement CreateElement(string simpleName, object content)
        {
            // The string has the form {namespace}name, which XName parses as a namespaced name.
            return new XElement($"{XDocumentExtentions.DefaultNamespace}{simpleName}", content);
        }

        public static XElement CreateElement(string simpleName)
        {
            return new XElement($"{XDocumentExtentions.DefaultNamespace}{simpleName}");
        }

        public void Save()
        {
            if (!_isDirty)
                return;

            Save(_projXml, _projectFilePath);
            _isDirty = false;
        }

        public void AddFile(string filePath, string action, string generator = null, string generatedFileExtension = ".cs")
        {
            // The duplicate check compares the Include value exactly, including letter case and
            // separators, and ignores Update attributes.
            var existingItem = _projXml.DescendantsSimple(action)
                .Any(ae => ae.Attribute("Include")?.Value == filePath);
            if (existingItem)
                return;

            _isDirty = true;

            var mainElm = CreateActionElm(filePath, action);
            if (generator != null)
            {
                // Features/Login.feature with .cs gives Features/Login.feature.cs. LastGenOutput
                // gets Login.feature.cs, and the generated item gets DependentUpon Login.feature.
                var generatedFilePath = filePath + generatedFileExtension;

                mainElm.Add(CreateElement("Generator", generator));
                mainElm.Add(CreateElement("LastGenOutput", Path.GetFileName(generatedFilePath)));

                // CreateActionElm already attaches this Compile element to the project tree, so
                // only its metadata is added here.
                var generatedFileElm = CreateActionElm(generatedFilePath, "Compile");
                generatedFileElm.Add(CreateElement("AutoGen", "True"));
                generatedFileElm.Add(CreateElement("DesignTime", "True"));
                generatedFileElm.Add(CreateElement("DependentUpon", Path.GetFileName(filePath)));

            }
        }

        private XElement CreateActionElm(string filePath, string action)
        {
            var lastItemWithTheSameAction = _projXml
                .DescendantsSimple(action)
                .LastOrDefault();
            XElement itemGroupElm;
            // Reusing the parent of the last matching item keeps new items grouped with others of
            // their kind.
            if (lastItemWithTheSameAction != null)
            {
                itemGroupElm = lastItemWithTheSameAction.Parent;
            }
            else
            {
                itemGroupElm = CreateElement("ItemGroup");

                // If no item of this action exists yet, the new ItemGroup goes after the last
                // ItemGroup, or after the last PropertyGroup when there is no ItemGroup.
                var possiblePlaceForItemGroup = _projXml.DescendantsSimple("ItemGroup").LastOrDefault()
                                          ?? _projXml.DescendantsSimple("PropertyGroup").LastOrDefault();
                if (possiblePlaceForItemGroup == null)
                    throw new BelroDorException("Unable to add file reference to the project file. No <ItemGroup> or <PropertyGroup> element found.");

                possiblePlaceForItemGroup.AddAfterSelf(itemGroupElm);
            }

            var actionElm = CreateElement(action);
            actionElm.SetAttributeValue("Include", filePath);
            itemGroupElm.Add(actionElm);

            return actionElm;
        }
    }
}
