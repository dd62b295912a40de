/*
 * Generator that intentionally does nothing, for cases where no code-behind generation should
 * happen.
 */
using BelroDor.AzureDevOps.Synchronizer.Projects;
using BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator
{
    public class NullFeatureFileGenerator : IFeatureFileGenerator
    {
        public void GenerateFeatureFile(IFeatureFileInput featureFileInput)
        {
            // do nothing
        }

        public void Dispose()
        {
            // do nothing
        }
    }
}
