using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BelroDor.Utils
{
    /// <summary>
    /// Finds MSBuild elements by local name, whether or not the project file uses the MSBuild XML
    /// namespace.
    /// </summary>
    public static class XDocumentExtentions
    {
        public static readonly XNamespace MsBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

        /// <summary>
        /// The namespace of new elements, written as the prefix of an expanded name ("{uri}").
        /// </summary>
        public static string DefaultNamespace => "{" + MsBuildNamespace.NamespaceName + "}";

        public static IEnumerable<XElement> DescendantsSimple(this XContainer container, string localName)
        {
            return container.Descendants().Where(e => e.Name.LocalName == localName);
        }
    }
}
