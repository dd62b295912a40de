using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Synchronizer.Generator
{
    /// <summary>
    /// Feature file generator that does nothing. To be used when no code-behind automation is used.
    /// </summary>
    public class NullFeatureFileGenerator : IFeatureFileGenerator
    {
        /// <summary>
        /// Does nothing, so callers can generate and dispose without checking for code-behind
        /// support.
        /// </summary>
        public void GenerateFeatureFile(FeatureFileInput featureFileInput)
        {
            // this generator does nothing
        }

        public void Dispose()
        {
        }
    }
}
