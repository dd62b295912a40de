/*
 * Base for factories that turn a local test case's sync context into a task. HandleScopeAndFilter
 * applies a fixed sequence of checks: tag scope, source file scope, the over-limit flag, source
 * file filter, and local test case filter. The first check that fails decides the resulting task
 * and returns true. If every check passes, it returns false with a null task, and the subclass's
 * own synchronization task is used. The exclusion tasks are built through the object container
 * from the given context, id and reason. Requirement synchronization produces no task unless a
 * subclass overrides it.
 */
using BoDi;
using BelroDor.Expressions;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Utils;
using TestCaseIdentifier = BelroDor.Synchronization.TestCaseIdentifier;

namespace BelroDor.Tasks.LocalTestCaseProcessing
{
    public abstract class LocalTestCaseTaskFactoryBase : ILocalTestCaseTaskFactory
    {
        protected readonly TagServices TagServices;
        /// <summary>
        /// Object container used to build the task instances.
        /// </summary>
        protected readonly IObjectContainer _container;

        public string ProcessMethodLabel { get; }

        protected LocalTestCaseTaskFactoryBase(TagServices tagServices, IObjectContainer container, string processMethodLabel)
        {
            ProcessMethodLabel = processMethodLabel;
            TagServices = tagServices;
            _container = container;
        }

        public abstract IBelroDorTask CreateLocalTestCaseSynchronizationTask(TestCaseSyncContext testCaseSyncContext);

        /// <summary>
        /// By default no requirement task exists: null is returned and queuePostSyncTask is never
        /// called.
        /// </summary>
        public virtual IBelroDorTask CreateLocalRequirementSynchronizationTask(TestCaseSyncContext testCaseSyncContext, System.Action<IBelroDorTask> queuePostSyncTask)
        {
            return null;
        }

        protected virtual bool HandleScopeAndFilter(TestCaseSyncContext testCaseSyncContext, out IBelroDorTask createdTask)
        {
            SyncSettings settings = testCaseSyncContext.SynchronizationContext.Settings.AsSyncSettings();

            // Scope checks come first and create out-of-scope tasks without any test case id, even
            // for test cases that are already linked.
            if (!LocalTestCaseExpressions.DoesSatisfyCondition(testCaseSyncContext.LocalTestCaseContainer, testCaseSyncContext.LocalTestCase, settings.TagScope))
            {
                createdTask = OutOfScopeScenarioTask(testCaseSyncContext, "tag scope");
                return true;
            }

            if (!LocalTestCaseExpressions.DoesSatisfyCondition(testCaseSyncContext.LocalTestCaseContainer, testCaseSyncContext.LocalTestCase, settings.SourceFileScope))
            {
                createdTask = OutOfScopeScenarioTask(testCaseSyncContext, "source file scope");
                return true;
            }

            // From here on the existing link is looked up. For example, a linked test case with
            // TestCaseLink id 42 gets a task carrying 42, while an unlinked one gets null.
            if (testCaseSyncContext.EvaluationOverLimitSkipped)
            {
                TestCaseIdentifier testCaseId = null;
                if (ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier existingTestCaseId, out string tagPrefix))
                {
                    testCaseId = existingTestCaseId;
                }

                // The over-limit check runs before both filters, so an over-limit test case is
                // reported as skipped even if a filter would also exclude it.
                createdTask = SkippedScenarioTask(testCaseSyncContext, "license synchronization limit", testCaseId);
                return true;
            }
            
            if (!LocalTestCaseExpressions.DoesSatisfyCondition(testCaseSyncContext.LocalTestCaseContainer, testCaseSyncContext.LocalTestCase, settings.SourceFileFilter))
            {
                TestCaseIdentifier testCaseId = null;
                if (ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier existingTestCaseId, out string tagPrefix))
                {
                    testCaseId = existingTestCaseId;
                }

                createdTask = FilteredOutScenarioTask(testCaseSyncContext, "source file filter", testCaseId);
                return true;
            }

            // The local test case filter goes through the overridable FilteredLocalArtifactTask
            // hook, which also receives the link prefix; the other filter builds its task
            // directly.
            if (!LocalTestCaseExpressions.DoesSatisfyCondition(testCaseSyncContext.LocalTestCaseContainer, testCaseSyncContext.LocalTestCase, settings.LocalTestCaseFilter))
            {
                TestCaseIdentifier testCaseId = null;
                if (ShouldSyncExistingItems(testCaseSyncContext, out TestCaseIdentifier existingTestCaseId, out string tagPrefix))
                {
                    testCaseId = existingTestCaseId;
                }

                createdTask = FilteredLocalArtifactTask(testCaseSyncContext, testCaseId, tagPrefix);
                return true;
            }

            createdTask = null;
            return false;
        }

        /// <summary>
        /// The default ignores tagPrefix and yields the same filtered-out task as the source file
        /// filter, with the reason "filter".
        /// </summary>
        protected virtual IBelroDorTask FilteredLocalArtifactTask(TestCaseSyncContext testCaseSyncContext, TestCaseIdentifier testCaseId, string tagPrefix)
        {
            return FilteredOutScenarioTask(testCaseSyncContext, "filter", testCaseId);
        }

        /// <summary>
        /// Returns true exactly when the local test case has a link; without a link, both the id
        /// and the prefix come out null.
        /// </summary>
        protected virtual bool ShouldSyncExistingItems(TestCaseSyncContext testCaseSyncContext, out TestCaseIdentifier testCaseId, out string tagPrefix)
        {
            var testCaseLink = testCaseSyncContext.LocalTestCase.TestCaseLink;
            testCaseId = testCaseLink?.TestCaseId;
            tagPrefix = testCaseLink?.LinkPrefix;
            return !(testCaseLink is null);
        }

        protected virtual IBelroDorTask OutOfScopeScenarioTask(TestCaseSyncContext testCaseSyncContext, string reason)
        {
            return _container.CreateWithResolvedArgs<OutOfScopeLocalTestCaseTask>(testCaseSyncContext,
                reason);
        }

        protected virtual IBelroDorTask SkippedScenarioTask(TestCaseSyncContext testCaseSyncContext, string reason, TestCaseIdentifier testCaseId = null)
        {
            // Arguments are passed as context, id, reason, the same order the skipped and
            // filtered-out task constructors take.
            return _container.CreateWithResolvedArgs<SkippedLocalTestCaseTask>(testCaseSyncContext, testCaseId, reason);
        }

        protected virtual IBelroDorTask FilteredOutScenarioTask(TestCaseSyncContext testCaseSyncContext,
                                                               string reason, TestCaseIdentifier testCaseId = null)
        {
            return _container.CreateWithResolvedArgs<FilteredOutScenarioTask>(testCaseSyncContext, testCaseId, reason);
        }
    }
}
