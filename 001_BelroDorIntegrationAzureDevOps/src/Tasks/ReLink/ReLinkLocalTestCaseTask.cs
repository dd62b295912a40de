/*
 * Re-links one local scenario that is already linked to a test case so that it points to that test
 * case's clone. ReLinkTaskFactory creates it with the scenario's current test case id and tag
 * prefix. Synchronize asks AdoCloneManager.FindClones for the clone, passing the CSV clone map
 * from ReLinkContext. It rewrites the scenario's test case link and then every other cloned work
 * item link returned in the bindings. Finally it flushes the edits and re-parses the document,
 * turning a parse error into RE_LINK_OUTPUT_INVALID. When no clone exists, the scenario is skipped
 * before any edit is made.
 */
using BelroDor.Configuration;
using BelroDor.Execution;
using BelroDor.Integration.AzureDevOps.FeatureHandlers;
using BelroDor.IntegrationInfrastructure;
using BelroDor.Parsing;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.LocalArtifactProcessing;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTaskAttribute(TaskExecutionPhase.Synchronization)]
    public class ReLinkLocalTestCaseTask : ArtifactSyncTaskBase
    {
        private readonly BelroDor.Synchronization.TestCaseIdentifier _testCaseId;
        private readonly string _tagPrefix;
        private readonly AdoCloneManager _adoCloneManager;
        private readonly SourceDocumentParserProvider _parserProvider;
        private readonly ReLinkContext _reLinkContext;

        public ReLinkLocalTestCaseTask(
            ArtifactSyncContext artifactSyncContext,
            BelroDor.Synchronization.TestCaseIdentifier testCaseId,
            string tagPrefix,
            ILocalTestCaseTaskFactory localTestCaseTaskFactory,
            ReLinkContext reLinkContext,
            AdoCloneManager adoCloneManager,
            SourceDocumentParserProvider parserProvider) : base(artifactSyncContext, localTestCaseTaskFactory, ScenarioAction.Link)
        {
            _testCaseId = testCaseId;
            _tagPrefix = tagPrefix;
            _reLinkContext = reLinkContext;
            _adoCloneManager = adoCloneManager;
            _parserProvider = parserProvider;
        }

        protected override bool Initialize(CommandContext context)
        {
            // Sets the sync context to the existing test case id, since FindClones receives this
            // context.
            ArtifactSyncContext.Identifier = _testCaseId;

            context.Tracer.TraceTaskStartMessage(this, $"Re-linking scenario {LocalArtifact.Name}, finding clone of #{_testCaseId}");
            return true;
        }

        protected override void Synchronize(CommandContext context)
        {
            var cloneId = _adoCloneManager.FindClones(ArtifactSyncContext, _testCaseId,
                _reLinkContext.WorkItemClones, out var cloneBindings);

            if (cloneId == null)
            {
                // Thrown before any update, so a scenario without a clone is left unchanged.
                throw new BelroDorSkipException("Clone not found, skipped.");
            }

            // Both links keep the original tag prefix, so only the id in the tag changes.
            var testCaseLink = new IdLink(_testCaseId, _tagPrefix);
            var clonedTestCaseLink = new IdLink(cloneId, _tagPrefix);

            UpdateLocalTestCaseContainer(context, u => u.UpdateArtifactLink(LocalArtifact, testCaseLink, clonedTestCaseLink));

            // FindClones may return no bindings, in which case only the test case link is
            // rewritten.
            if (cloneBindings != null)
            {
                foreach (var artifactClone in cloneBindings)
                {
                    context.Tracer.TraceTaskMessage(this, $"Replacing cloned work item link #{artifactClone.Key.ResourceId} => #{artifactClone.Value.ResourceId}");
                    UpdateLocalTestCaseContainer(context, u => u.UpdateResourceLink(LocalArtifact, artifactClone.Key, artifactClone.Value));
                }
            }

            // Flushing first lets the validity check parse the document with all the replacements
            // written.
            FlushLocalTestCaseContainerUpdater(context);
            CheckLocalTestCaseContainer(context);

            context.Tracer.TraceTaskDoneMessage(this, $"Linked to clone #{cloneId}");
        }

        private void CheckLocalTestCaseContainer(CommandContext context)
        {
            // The parse error is wrapped as the inner exception of the thrown BelroDorException.
            CheckLocalTestCaseContainer(context, _parserProvider, (ex, args) =>
            {
                throw new BelroDorException(ErrorCode.RE_LINK_OUTPUT_INVALID,
                    $"Source document '{args.SourceReference.ProjectRelativePath}' has become invalid after the changes. Please check and correct the file manually.", ex);
            });
        }

        public override string ToString()
        {
            // Identifies the task by scenario name, test case id and tag prefix.
            return $"{GetType().Name}('{LocalArtifact.Name}', {_testCaseId}, '{_tagPrefix}')";
        }
    }
}
