/*
 * Re-links one local scenario from its original Test Case to that Test Case's clone. It asks
 * TfsCloneManager for the clone, passing the extra Work Item pairs from ReLinkContext. It then
 * rewrites the scenario's Test Case link and each cloned artifact link, flushes the changes, and
 * re-parses the source file to confirm it is still valid. A missing clone skips the scenario; a
 * file that no longer parses raises a BelroDorException.
 */
using BoDi;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Parsing;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tasks.ScenarioProcessing;
using BelroDor.AzureDevOps.Tracing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(4)]
    public class ReLinkLocalTestCaseTask : ScenarioTaskBase
    {
        private readonly TestCaseIdentifier _testCaseId;
        private readonly string _tagPrefix;
        private readonly TfsCloneManager _tfsCloneManager;
        private readonly LocalTestCaseContainerParserProvider _parserProvider;
        private readonly ReLinkContext _reLinkContext;

        public ReLinkLocalTestCaseTask(
            TestCaseSyncContext testCaseSyncContext,
            TestCaseIdentifier testCaseId,
            string tagPrefix,
            ILocalTestCaseTaskFactory localTestCaseTaskFactory,
            ReLinkContext reLinkContext,
            TfsCloneManager tfsCloneManager,
            LocalTestCaseContainerParserProvider parserProvider) : base(testCaseSyncContext, localTestCaseTaskFactory, ScenarioAction.ReLinked)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _reLinkContext = reLinkContext;
            _tfsCloneManager = tfsCloneManager;
            _parserProvider = parserProvider;
        }

        protected override bool Initialize(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, $"Re-linking scenario {LocalTestCase.Name}, finding clone of #{_testCaseId}");
            return true;
        }

        protected override void Synchronize(SynchronizationContext context)
        {
            // WorkItemClones is still null when no clones file was configured, so FindClones
            // receives null in that case.
            TestCaseIdentifier testCaseClone = _tfsCloneManager.FindClones(
                TestCaseSyncContext, 
                _testCaseId, 
                _reLinkContext.WorkItemClones,
                out var artifactClones);

            if (testCaseClone == null)
            {
                // A missing clone is reported through SkipFromConflictException before any link
                // update, so the local file is left unchanged for this scenario.
                throw new SkipFromConflictException("Clone not found, skipped.");
            }

            // The old and new links share the tag prefix and differ only in Test Case ID.
            var testCaseLink = new TestCaseLink(_testCaseId, _tagPrefix);
            var clonedTestCaseLink = new TestCaseLink(testCaseClone, _tagPrefix);
            UpdateLocalTestCaseContainer(context, u => u.UpdateTestCaseLink(LocalTestCase, testCaseLink, clonedTestCaseLink));

            // artifactClones may be null, in which case only the Test Case link is replaced.
            if (artifactClones != null)
            {
                foreach (var artifactClone in artifactClones)
                {
                    context.Tracer.TraceTaskMessage(this,
                        "Replacing cloned work item link #" + artifactClone.Key.ArtifactId + 
                        " => #" + artifactClone.Value.ArtifactId);                    

                    UpdateLocalTestCaseContainer(context, 
                        u => u.UpdateArtifactLink(LocalTestCase, artifactClone.Key, artifactClone.Value));
                }
            }

            // The flush comes before the check, so validation runs on the changed source file.
            FlushLocalTestCaseContainerUpdater(context);

            CheckLocalTestCaseContainer(context);

            context.Tracer.TraceTaskDoneMessage(this, $"Linked to clone #{testCaseClone}");
        }

        private void CheckLocalTestCaseContainer(SynchronizationContext context)
        {
            // Any parse failure of the updated file is rethrown as a BelroDorException carrying
            // the project-relative path and the parser's exception.
            CheckLocalTestCaseContainer(context, _parserProvider, (ex, args) =>
            {
                throw new BelroDorException("Source file '" + args.SourceFile.ProjectRelativePath + "' has became invalid after the changes. Please check and correct the file manually.", ex);
            });
        }

        public override string ToString()
        {
            return $"{GetType().Name}('{LocalTestCase.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
