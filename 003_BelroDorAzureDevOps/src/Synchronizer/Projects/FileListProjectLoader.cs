/*
 * Loads a project from an explicit list of feature file paths, read either from standard input or
 * from a list file. The cleaned list is wrapped together with the base folder in a
 * FileListBddProject. The factory creates this loader only for the ListFile and StdIn source
 * types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Synchronizer.Tracing;
using BelroDor.AzureDevOps.Synchronizer.Utils;

namespace BelroDor.AzureDevOps.Synchronizer.Projects
{
    public class FileListProjectLoader : IBddProjectLoader
    {
        private readonly SyncSettings _settings;
        private readonly IStdInReader _stdInReader;

        public FileListProjectLoader(SyncSettings settings, IStdInReader stdInReader)
        {
            _settings = settings;
            _stdInReader = stdInReader;
        }

        public IBddProject LoadProject()
        {
            var featureFileList = GetFeatureFileList(_settings.Configuration);
            return new FileListBddProject(_settings.BaseFolder, featureFileList);
        }

        private string[] GetFeatureFileList(BelroDorConfiguration configuration)
        {
            // Any other source type yields null; through the factory this branch is not reached.
            if (configuration.Local.FeatureFileSource.Type != FeatureFileSourceType.ListFile &&
                configuration.Local.FeatureFileSource.Type != FeatureFileSourceType.StdIn)
                return null;

            string[] fileList;
            if (configuration.Local.FeatureFileSource.Type == FeatureFileSourceType.StdIn)
            {
                var stdInLines = new List<string>();
                string line;
                // Reading stops when the reader returns null, so the list ends at end of input
                // rather than at an empty line.
                while ((line = _stdInReader.ReadLine()) != null)
                {
                    stdInLines.Add(line);
                }

                fileList = stdInLines.ToArray();
            }
            else
            {
                fileList = File.ReadAllLines(configuration.Local.FeatureFileSource.FilePath, Encoding.UTF8);
            }

            // Trimming comes before the comment test, so an indented "  # note" is dropped too.
            // For example, the lines " a.feature ", "", "# x" give just "a.feature". Paths are not
            // checked for existence.
            return fileList
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .Where(l => !l.StartsWith("#"))
                .ToArray();
        }

        public string GetSourceDescription()
        {
            return "file list";
        }
    }
}
