/*
 * Per-test-case sync state: the local case, container, source file, project and shared
 * synchronization context are read-only; only the source data can be reassigned.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Projects;

namespace BelroDor.AzureDevOps.Synchronization;

public interface ITestCaseSyncContext
{
    ILocalTestCase LocalTestCase { get; }

    TestCaseSourceData LocalTestCaseSource { get; set; }

    ILocalTestCaseContainer LocalTestCaseContainer { get; }

    ISynchronizationContext SynchronizationContext { get; }

    ISourceFile SourceFile { get; }

    IBddProject BddProject { get; }
}
