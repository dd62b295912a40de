/*
 * Per-test-case state for one synchronization pass. The local test case, its container and the
 * enclosing run context are fixed at construction. The remote synchronizer, the computed local
 * source data and the branch-link flag are set later. Several properties are shortcuts that read
 * through to the container or the run context on each access. Container update actions are
 * collected as named callbacks that take an ILocalTestCaseContainerUpdater, and nothing here runs
 * them.
 */
using System;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.TfsIntegration;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Analyzing;
using System.Collections.Generic;
using BelroDor.AzureDevOps.PublishTestResults;
using BelroDor.AzureDevOps.Utils;
using BelroDor.AzureDevOps.Parsing;


namespace BelroDor.AzureDevOps.Synchronization;

public class TestCaseSyncContext : ITestCaseSyncContext
{
    public ILocalTestCase LocalTestCase { get; }
    public ILocalTestCaseContainer LocalTestCaseContainer { get; }
    public ISynchronizationContext SynchronizationContext { get; }
    public TestCaseSynchronizer TestCaseSynchronizer { get; set; }
    public bool ShouldLinkToBranch { get; set; }
    public ISourceFile SourceFile => LocalTestCaseContainer.SourceFile;
    public IBddProject BddProject => LocalTestCaseContainer.BddProject;
    public bool IsDataDrivenTest => LocalTestCase.IsDataDrivenTest;
    public ISyncSettings Settings => SynchronizationContext.Settings;
    public TestCaseSourceData LocalTestCaseSource { get; set; }
    /// <summary>
    /// Starts empty and only grows through callers; each entry pairs a string with the update
    /// callback it goes with.
    /// </summary>
    public List<(string, Action<ILocalTestCaseContainerUpdater>)> LocalTestCaseContainerUpdateActions { get; } = new List<(string, Action<ILocalTestCaseContainerUpdater>)>();

    public TestCaseSyncContext(ILocalTestCase localTestCase, ILocalTestCaseContainer localTestCaseContainer, ISynchronizationContext synchronizationContext)
    {
        LocalTestCase = localTestCase;
        LocalTestCaseContainer = localTestCaseContainer;
        SynchronizationContext = synchronizationContext;
    }
}
