/*
 * Loads a file-list project from a list file or from standard input, chosen by the feature file
 * source type. All lines are read first. Blank lines and lines that start with # after trimming
 * are then dropped, and the remaining lines, trimmed, become the project's files relative to the
 * base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Plugins;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Projects
{
    public class FileListProjectLoader : IBddProjectLoader
    {
        private readonly IStdInReader _stdInReader;

        public string ServiceDescription => "File list loader";

        public bool CanProcess(BddProjectLoaderArgs args)
        {
            return
                args.FeatureFileSource.IsType("ListFile") ||
                args.FeatureFileSource.IsType("StdIn");
        }

        public FileListProjectLoader(IStdInReader stdInReader)
        {
            _stdInReader = stdInReader;
        }

        public IBddProject LoadProject(BddProjectLoaderArgs args)
        {
            var fileList = GetFeatureFileList(args.FeatureFileSource);
            return new FileListBddProject(args.BaseFolder, fileList);
        }

        private string[] GetFeatureFileList(FeatureFileSourceConfiguration featureFileSource)
        {
            // Any other source type yields null.
            if (!featureFileSource.IsType("ListFile") && !featureFileSource.IsType("StdIn"))
                return null;

            string[] list;
            if (featureFileSource.IsType("StdIn"))
            {
                var lines = new List<string>();
                string line;
                // Reads until the reader returns null, which marks the end of input.
                while ((line = _stdInReader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                list = lines.ToArray();
            }
            else
            {
                list = File.ReadAllLines(featureFileSource.FilePath, System.Text.Encoding.UTF8);
            }

            // Trimming happens before the # check, so '   # old.feature' is dropped while '
            // a.feature ' becomes 'a.feature'.
            return 
                list
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .Where(l => !l.StartsWith("#"))
                .ToArray();
        }

        public string GetSourceDescription(BddProjectLoaderArgs args)
        {
            return "file list";
        }
    }
}
