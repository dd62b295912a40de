/*
 * Opens a feature file read-only and hands the stream to the inner Gherkin parser, turning file
 * errors into BelroDorException. The instance overload resolves the full path through the
 * context's BDD project and then calls the static one.
 */
using System.IO;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Synchronizer.Projects;

namespace BelroDor.AzureDevOps.Synchronizer.Gherkin
{
    public class BelroDorGherkinParser
    {
        private readonly SynchronizationContext _context;

        public BelroDorGherkinParser(SynchronizationContext context)
        {
            _context = context;
        }

        public GherkinDocument ParseFeatureFile(Projects.IFeatureFileInput featureFile)
        {
            var bddProject = _context.BddProject;
            return ParseFeatureFile(_context.GherkinParser, bddProject.GetFullPath(featureFile));
        }

        public static GherkinDocument ParseFeatureFile(BelroDorInnerGherkinParser gherkinParser, string featureFilePath)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read even while another process has it open
                // for writing.
                using (var fileStream = new FileStream(featureFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fileStream))
                {
                    return gherkinParser.Parse(reader, featureFilePath);
                }
            }
            catch (FileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so its catch has to come before
                // the general one to produce this message.
                throw new Utils.BelroDorException("Unable to find feature file: " + featureFilePath);
            }
            catch (IOException e)
            {
                throw new Utils.BelroDorException("Unable to read feature file: " + featureFilePath, e);
            }
        }
    }
}
