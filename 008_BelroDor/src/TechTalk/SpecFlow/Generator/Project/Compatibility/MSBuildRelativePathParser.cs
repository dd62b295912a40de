/*
 * Expands a project item path into the files it matches. A path without "*" is returned unchanged
 * as a single entry. With wildcards, the text before the last "*" becomes the folder and the text
 * after it the extension pattern. A "**" makes the search recursive, and the project folder prefix
 * is removed from each result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TechTalk.SpecFlow.Generator.Project.Compatibility
{
    internal class MSBuildRelativePathParser : IMSBuildRelativePathParser
    {
        public List<string> GetFiles(string projectFolder, string path)
        {
            SearchOption searchOption = path.Contains("**")
                                            ? SearchOption.AllDirectories
                                            : SearchOption.TopDirectoryOnly;

            if (path.Contains("*"))
            {
                // Example: "Features\**\*.feature" splits into "Features\", "\" and ".feature";
                // the folder parts join to "Features\\", and the replace below reduces that to
                // "Features\".
                var parts = path.Split(new[] {"*"}, StringSplitOptions.RemoveEmptyEntries);

                var folderPart = parts.Take(parts.Length - 1)
                                      .Aggregate(string.Empty, (current, next) => current + next)
                                      .Replace(@"\\", @"\");

                var extension = parts.Last();

                // Removes the project folder plus the separator from the full paths that
                // Directory.GetFiles returns, leaving paths relative to the project.
                var files = Directory.GetFiles(Path.Combine(projectFolder, folderPart), "*" + extension, searchOption)
                                     .Select(i => i.Replace(projectFolder + Path.DirectorySeparatorChar, ""))
                                     .ToList();

                return files;
            }
            else
            {
                return new List<string> {path};
            }
        }
    }
}
