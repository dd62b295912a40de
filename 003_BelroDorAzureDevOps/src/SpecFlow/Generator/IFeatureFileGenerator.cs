/*
 * Generates a feature file from one source file; implementations are disposable.
 */
using System;
using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.SpecFlow.Generator
{
    public interface IFeatureFileGenerator : IDisposable
    {
        void GenerateFeatureFile(BelroDor.AzureDevOps.Projects.ISourceFile sourceFile);
    }
}
