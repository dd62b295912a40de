/*
 * Gives plugins access to the provider objects for project loaders, source document parsers, local
 * artifact analyzers, test result loaders and test result matchers. It also offers lookup of
 * built-in services and registration of field value loaders by name.
 */
using BelroDor.Analyzing;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.PublishTestResults.Loaders;
using BelroDor.PublishTestResults.Matchers;

namespace BelroDor.Plugins;

public interface IPluginServiceRegistry
{
    SyncProjectLoaderProvider ProjectLoaderProvider { get; }
    SourceDocumentParserProvider SourceDocumentParserProvider { get; }
    LocalArtifactAnalyzerProvider LocalArtifactAnalyzerProvider { get; }
    TestResultLoaderProvider TestResultLoaderProvider { get; }
    TestResultMatcherProvider TestResultMatcherProvider { get; }

    TService GetBuiltInService<TService>();

    /// <summary>
    /// The constraint requires a reference type that implements IFieldValueLoader, registered under
    /// the given name.
    /// </summary>
    void RegisterFieldValueLoader<TFieldValueLoader>(string name)
        where TFieldValueLoader : class, IFieldValueLoader;
}
