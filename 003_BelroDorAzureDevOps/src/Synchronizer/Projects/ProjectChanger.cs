/*
 * Edits an MSBuild project file as XML to add item entries for files. The constructor loads the
 * document once. AddFile changes only that in-memory tree and marks it dirty. Save writes it back
 * to the same path and clears the flag, and does nothing when no change was made. New items join
 * the group holding the last item of the same kind, or a new ItemGroup when that kind is absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class ProjectChanger
    {
        private readonly string _projectFilePath;
        private readonly XDocument _projXml;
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
            // Overwrites the file as UTF-8 through a StreamWriter.
            using (var sw = new StreamWriter(path, append: false, encoding: Encoding.UTF8))
            {
                xDoc.Save(sw);
            }
        }

        /// <summary>
        /// Element names are XDocumentExtentions.DefaultNamespace followed by the simple name.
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
            if (!_isDirty)
                return;
            Save(_projXml, _projectFilePath);
            _isDirty = false;
        }

        public void AddFile(string filePath, string action, string generator = null, string generatedFileExtension = ".cs")
        {
            // Include values are compared as exact, case-sensitive strings.
            if (_projXml.DescendantsSimple(action).Any(ae => ae.Attribute("Include")?.Value == filePath))
            {
                //already exists, skipping
                return;
            }

            _isDirty = true;

            var actionElm = CreateActionElm(filePath, action);

            // With a generator, the file also gets a dependent Compile item for its output. For
            // "Features\A.feature" and ".cs", the output is "Features\A.feature.cs", LastGenOutput
            // is "A.feature.cs" and DependentUpon is "A.feature".
            if (generator != null)
            {
                var generatedFilePath = filePath + generatedFileExtension;
                actionElm.Add(CreateElement("Generator", generator));
                actionElm.Add(CreateElement("LastGenOutput", Path.GetFileName(generatedFilePath)));

                var generatedFileElm = CreateActionElm(generatedFilePath, "Compile");
                generatedFileElm.Add(CreateElement("AutoGen", "True"));
                generatedFileElm.Add(CreateElement("DesignTime", "True"));
                generatedFileElm.Add(CreateElement("DependentUpon", Path.GetFileName(filePath)));
            }
        }

        private XElement CreateActionElm(string filePath, string action)
        {
            // The last element of this kind decides the target group, so new items are appended
            // after the existing ones of that kind.
            var existingActionElm = _projXml.DescendantsSimple(action).LastOrDefault();
            XElement parentActionGroupElm;
            if (existingActionElm != null)
                parentActionGroupElm = existingActionElm.Parent;
            else
            {
                //create new ItemGroup
                parentActionGroupElm = CreateElement("ItemGroup");
                // The new group goes after the last ItemGroup, or failing that after the last
                // PropertyGroup; a project with neither cannot be changed.
                var anchorElm =
                    _projXml.DescendantsSimple("ItemGroup").LastOrDefault() ?? //last project element group
                    _projXml.DescendantsSimple("PropertyGroup").LastOrDefault();  //or last property group

                if (anchorElm == null)
                {
                    throw new BelroDorException("Unable to add file reference to the project file. " +
                        "No <ItemGroup> or <PropertyGroup> element found.");
                }
                anchorElm.AddAfterSelf(parentActionGroupElm);
            }

            var actionElm = CreateElement(action);
            actionElm.SetAttributeValue("Include", filePath);
            parentActionGroupElm.Add(actionElm);
            return actionElm;
        }
    }
}
