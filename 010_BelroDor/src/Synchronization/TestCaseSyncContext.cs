/*
 * Carries the per-test-case state of one sync step: the local test case, its container and the
 * shared run context. Settings, parser, source file and project are read through these, and
 * further properties are filled in as the test case is processed.
 */
using System.Collections.Generic;
using BelroDor.Analyzing;
using BelroDor.Configuration;
using BelroDor.Parsing;
using BelroDor.Projects;
using BelroDor.Tracing;

namespace BelroDor.Synchronization;

public class TestCaseSyncContext : ITestCaseSyncContext
{
    private TestCaseIdentifier _testCaseIdentifier;
    private string _linkPrefix;

    public ILocalTestCase LocalTestCase { get; }
    public ILocalTestCaseContainer LocalTestCaseContainer { get; }
    public ISynchronizationContext SynchronizationContext { get; }
    public bool EvaluationOverLimitSkipped { get; }
    public Term TargetTerm { get; }
    public TestCaseSynchronizer TestCaseSynchronizer { get; set; }
    public bool ShouldLinkToBranch { get; set; }
    public TestCaseIdentifier TestCaseIdentifier
    {
        // An explicitly set identifier wins; otherwise the synchronizer's Id is used, and the
        // result is null when neither is available.
        get => _testCaseIdentifier ?? TestCaseSynchronizer?.Id;
        set => _testCaseIdentifier = value;
    }

    public string LinkPrefix
    {
        // Falls back to the prefix from the local test case's link until a value is assigned;
        // assigning null restores the fallback.
        get => _linkPrefix ?? LocalTestCase.TestCaseLink.LinkPrefix;
        set => _linkPrefix = value;
    }

    public IKeywordParser KeywordParser => LocalTestCaseContainer.KeywordParser;
    public ISourceFile SourceFile => LocalTestCaseContainer.SourceFile;
    public IBddProject BddProject => LocalTestCaseContainer.BddProject;
    public bool IsDataDrivenTest => LocalTestCase.IsDataDrivenTest;
    public ISyncSettings Settings => SynchronizationContext.Settings;
    public TestCaseSourceData LocalTestCaseSource { get; set; }
    public RequirementSynchronizationSpecification RequirementSynchronization { get; set; }
    /// <summary>
    /// A test case counts as a requirement exactly when a requirement synchronization specification
    /// is assigned.
    /// </summary>
    public bool IsRequirement => RequirementSynchronization != null;
    public IFieldUpdater[] FieldUpdaters { get; set; }
    public List<CustomizationsConfiguration.LinkOnChangeLinkConfiguration> LinksOnChange { get; set; }
    /// <summary>
    /// Edits to apply to local test case containers, each paired with the path of the file to
    /// change; one path may appear in several entries.
    /// </summary>
    public List<(string filePath, System.Action<ILocalTestCaseContainerUpdater> modifier)> LocalTestCaseContainerUpdateActions { get; } = 
        new List<(string filePath, System.Action<ILocalTestCaseContainerUpdater> modifier)>();

    public TestCaseSyncContext(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, ISynchronizationContext synchronizationContext, bool evaluationOverLimitSkipped = false, Term targetTerm = null)
    {
        LocalTestCase = localTestCase;
        LocalTestCaseContainer = localTestCaseContainer;
        SynchronizationContext = synchronizationContext;
        EvaluationOverLimitSkipped = evaluationOverLimitSkipped;
        // Without a target term the context targets Terms.TestCase.
        TargetTerm = targetTerm ?? Terms.TestCase;
    }
}
