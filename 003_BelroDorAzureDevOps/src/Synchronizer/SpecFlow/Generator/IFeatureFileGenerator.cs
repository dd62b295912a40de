/*
 * Disposable contract with one operation, GenerateFeatureFile, taking a single feature-file input.
 */
using System;
using BelroDor.AzureDevOps.Synchronizer.Projects;

namespace BelroDor.AzureDevOps.Synchronizer.SpecFlow.Generator
{
    public interface IFeatureFileGenerator : IDisposable
    {
        void GenerateFeatureFile(IFeatureFileInput featureFileInput);
    }
}
