/*
 * Generates one feature file's code-behind per call and is disposable.
 */
using System;
using BelroDor.Projects;

namespace BelroDor.SpecFlow.Generator
{
    public interface IFeatureFileGenerator : IDisposable
    {
        void GenerateFeatureFile(ISourceFile sourceFile);
    }

}
