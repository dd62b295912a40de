using System;
using TechTalk.SpecFlow.Generator.Interfaces;

namespace BelroDor.MTM.Synchronizer.Generator
{
    /// <summary>
    /// This interface abstracts the generation of the SpecFlow code behind files. 
    /// </summary>
    public interface IFeatureFileGenerator : IDisposable
    {
        /// <summary>
        /// Generate the code behind for a feature file
        /// </summary>
        /// <param name="featureFileInput"></param>
        void GenerateFeatureFile(FeatureFileInput featureFileInput);
    }
}
