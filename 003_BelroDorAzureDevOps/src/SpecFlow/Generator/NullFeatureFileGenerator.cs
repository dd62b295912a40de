using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.SpecFlow.Generator
{
    /// <summary>
    /// No-op generator for when feature file generation is not required; both methods do nothing.
    /// </summary>
    public class NullFeatureFileGenerator : IFeatureFileGenerator
    {
        public void GenerateFeatureFile(ISourceFile sourceFile)
        {
        }

        public void Dispose()
        {
        }
    }
}
