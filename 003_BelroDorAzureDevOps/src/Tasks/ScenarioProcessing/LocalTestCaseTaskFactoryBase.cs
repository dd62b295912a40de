/*
 * Base for factories that map one local test case to a synchronization task. HandleScopeAndFilter
 * checks, in order, the tag scope, the source file scope, the source file filter and the tag
 * filter. A scope miss yields an OutOfScopeLocalTestCaseTask. A filter miss yields a
 * SkippedLocalTestCaseTask, which carries the linked test case id when there is one. Tasks are
 * built through the object container, which fills the remaining constructor arguments. Subclasses
 * run this check first and pick their own task only when it returns false, as the pull factory
 * does.
 */
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BoDi;
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ScenarioProcessing;

public abstract class LocalTestCaseTaskFactoryBase : ILocalTestCaseTaskFactory
{
    protected readonly TagServices TagServices;
    protected readonly IObjectContainer _container;

    protected LocalTestCaseTaskFactoryBase(TagServices tagServices, IObjectContainer container, string processMethodLabel)
    {
        ProcessMethodLabel = processMethodLabel;
        TagServices = tagServices;
        _container = container;
    }

    public string ProcessMethodLabel { get; }

    public abstract IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext);

    /// <summary>
    /// Returns true with createdTask set when the case is settled here. Otherwise it returns false
    /// with createdTask null, so overrides can add checks after the base ones.
    /// </summary>
    protected virtual bool HandleScopeAndFilter(TestCaseSyncContext testCaseSyncContext, out IBelroDorTask createdTask)
    {
        var settings = testCaseSyncContext.SynchronizationContext.Settings.AsSyncSettings();

        if (!TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, settings.TagScope, true))
        {
            createdTask = OutOfScopeScenarioTask(testCaseSyncContext, "tag scope");
            return true;
        }

        if (!settings.SourceFileScope.EvaluateWithDefault(testCaseSyncContext.SourceFile, true))
        {
            createdTask = OutOfScopeScenarioTask(testCaseSyncContext, "source file scope");
            return true;
        }

        // Filters differ from scopes: a linked scenario that is filtered out still passes its test
        // case id on to the skipped task, but an out-of-scope one never does.
        if (!settings.SourceFileFilter.EvaluateWithDefault(testCaseSyncContext.SourceFile, true))
        {
            TestCaseIdentifier testCaseId = null;
            // Only the id is used here; the tag prefix output is discarded.
            if (ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier id, out string tagPrefix))
            {
                testCaseId = id;
            }
            createdTask = SkippedScenarioTask(testCaseSyncContext, "source file filter", testCaseId);
            return true;
        }

        if (!TagServices.DoesSatisfyCondition(testCaseSyncContext.LocalTestCase, settings.TagFilter, true))
        {
            TestCaseIdentifier testCaseId = null;
            if (ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier id, out string tagPrefix))
            {
                testCaseId = id;
            }
            createdTask = SkippedScenarioTask(testCaseSyncContext, "tag filter", testCaseId);
            return true;
        }
        createdTask = null;
        return false;
    }

    /// <summary>
    /// A scenario counts as linked exactly when its local test case has a TestCaseLink. The id and
    /// prefix are taken from that link and are both null when there is none.
    /// </summary>
    protected virtual bool ShouldSyncExistingItems(TestCaseSyncContext testCaseSyncContext, out TestCaseIdentifier testCaseId, out string tagPrefix)
    {
        TestCaseLink testCaseLink = testCaseSyncContext.LocalTestCase.TestCaseLink;
        testCaseId = testCaseLink?.TestCaseId;
        tagPrefix = testCaseLink?.LinkPrefix;
        return testCaseLink != null;
    }

    protected virtual IBelroDorTask OutOfScopeScenarioTask(TestCaseSyncContext testCaseSyncContext, string reason)
    {
        return _container.CreateWithResolvedArgs<OutOfScopeLocalTestCaseTask>(testCaseSyncContext, reason);
    }

    /// <summary>
    /// testCaseId stays null for scenarios with no linked test case, such as new scenarios.
    /// </summary>
    protected virtual IBelroDorTask SkippedScenarioTask(TestCaseSyncContext testCaseSyncContext, string reason, TestCaseIdentifier testCaseId = null)
    {
        return _container.CreateWithResolvedArgs<SkippedLocalTestCaseTask>(testCaseSyncContext, testCaseId, reason);
    }
}
