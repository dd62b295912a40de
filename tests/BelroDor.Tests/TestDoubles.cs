/*
 * Supplies test doubles for the command pipeline. They include a tracer that records warnings,
 * default settings, a command context, an artifact sync context and a reflection helper that lets
 * tests call a provider's internal GetService. TestCommandContext builds its tag services from its
 * settings and the shared real file system, so the tests read and write the real disk. The context
 * always reports the push command and has no publish-test-result context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.IO;
using BelroDor.Parsing;
using BelroDor.PublishTestResults;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor.Tests
{
    /// <summary>
    /// A tracer that keeps the warnings it gets.
    /// </summary>
    internal class RecordingTracer : IBelroDorTracer
    {
        /// <summary>
        /// Every call to TraceWarning appends to this list, and nothing clears it, so tests check
        /// it after the code under test has run.
        /// </summary>
        public List<TraceWarningItem> Warnings { get; } = new List<TraceWarningItem>();
        public bool IsVerbose => false;
        /// <summary>
        /// Each diagnostic category is reported as disabled, and the logging methods below discard
        /// what they get.
        /// </summary>
        public bool IsDiagCategoryEnabled(string category) => false;
        public void LogDiag(string category, string message, Exception ex = null) { }
        public void LogDiag(string category, Func<string> messageProvider, Exception ex = null) { }
        public void LogVerbose(string message, Exception ex = null) { }
        /// <summary>
        /// Records every warning and returns true in each case.
        /// </summary>
        public bool TraceWarning(TraceWarningItem warningItem)
        {
            Warnings.Add(warningItem);
            return true;
        }
        public void TraceInformation(string message) { }
        public void TraceHint(string message) { }
    }

    /// <summary>
    /// The settings of a command: the default configuration and no extra link, tag or
    /// requirement rules.
    /// </summary>
    internal class TestSettings : IBelroDorSettings
    {
        /// <summary>
        /// Each settings instance starts from its own default configuration.
        /// </summary>
        public BelroDorConfiguration Configuration { get; } = new BelroDorConfiguration();
        public string BaseFolder { get; set; } = ".";
        /// <summary>
        /// A new en-US culture is created on each read.
        /// </summary>
        public CultureInfo DefaultDocumentLanguage => new CultureInfo("en-US");
        public RequirementSynchronizationSpecification[] RequirementSynchronizations => Array.Empty<RequirementSynchronizationSpecification>();
        public IEnumerable<IFieldUpdater> FieldUpdaters => Array.Empty<IFieldUpdater>();
        /// <summary>
        /// The prefix is read from Configuration on each access, so a change made to the
        /// configuration's synchronization settings shows up here.
        /// </summary>
        public string TestCaseTagPrefix => Configuration.Synchronization.TestCaseTagPrefix;
        public string BranchTagPrefix => null;
        public ResourceLinkSpecification[] ResourceLinkSpecifications => Array.Empty<ResourceLinkSpecification>();
        public ITagNameExpression SupportedLocalTags => null;
    }

    internal class TestCommandContext : ICommandContext
    {
        public TestCommandContext(IBelroDorTracer tracer, IBelroDorSettings settings = null)
        {
            Tracer = tracer;
            // When no settings are passed, the default TestSettings is used.
            Settings = settings ?? new TestSettings();
            // TagServices is built last because it needs Settings, which is assigned just before
            // it.
            TagServices = new TagServices(Settings, FileSystem);
        }

        public string Command => "push";
        public IBelroDorTracer Tracer { get; }
        /// <summary>
        /// This is the library's shared file system instance, so parsers and loaders touch real
        /// files.
        /// </summary>
        public IFileSystem FileSystem => BelroDor.IO.FileSystem.Instance;
        public IBelroDorSettings Settings { get; }
        public ITagServices TagServices { get; }
        public IPublishTestResultContext PublishTestResultContext => null;
    }

    internal class TestArtifactSyncContext : IArtifactSyncContext
    {
        public TestArtifactSyncContext(ICommandContext commandContext, ISourceDocument sourceDocument, ILocalArtifact localArtifact)
        {
            CommandContext = commandContext;
            SourceDocument = sourceDocument;
            LocalArtifact = localArtifact;
        }

        public ICommandContext CommandContext { get; }
        public ISourceDocument SourceDocument { get; }
        public ILocalArtifact LocalArtifact { get; }
        /// <summary>
        /// The null-conditional gives a null identifier when the artifact has no link, as with an
        /// unlinked scenario.
        /// </summary>
        public ManagedWorkItemIdentifier Identifier => LocalArtifact.IdLink?.Id;
        public ArtifactSyncData LocalArtifactSyncData => null;
        public IFieldUpdater[] FieldUpdaters => Array.Empty<IFieldUpdater>();
    }

    /// <summary>
    /// Picks a service the way the program does: a provider's first service that can process the
    /// arguments (GetService is internal to the assembly).
    /// </summary>
    internal static class ServiceProviders
    {
        /// <summary>
        /// GetService is looked up as a non-public instance method on the provider's base type and
        /// invoked with the arguments and false. It returns a plain object, so callers check the
        /// type themselves.
        /// </summary>
        public static object GetService(object provider, object args) =>
            provider.GetType().BaseType.GetMethod("GetService", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(provider, new[] { args, false });
    }
}
