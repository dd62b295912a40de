using System.Collections.Generic;

namespace TechTalk.SpecFlow.Generator.Project.Compatibility
{
    /// <summary>
    /// Interface to provide path expansion with wildcard support
    /// </summary>
    public interface IMSBuildRelativePathParser
    {
        /// <summary>
        /// Returns the list of files found in the specified project folder w/ support for wildcards in the path.
        /// </summary>
        /// <param name="projectFolder">Root folder of the project</param>
        /// <param name="path">Path to evaluate.</param>
        /// <returns>Returns the files </returns>
        List<string> GetFiles(string projectFolder, string path);
    }
}
