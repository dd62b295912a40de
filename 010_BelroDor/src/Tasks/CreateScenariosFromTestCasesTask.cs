/*
 * Writes a new Gherkin feature file for each test case in the loaded remote scope that has no
 * local counterpart yet, when creating new local test cases is enabled. Perform selects the
 * remaining test cases and reports the count. ProcessRemainingTestCases parses each work item with
 * a keyword parser for the default document language, renders the feature content through the pull
 * synchronizer, echoes it with its diagnostic hash and saves it as {Id}.feature. Errors classed as
 * normal are traced and mapped to WorkItemSynchronizationError.
 */
using Gherkin;
using BelroDor.Analyzing;
using BelroDor.Gherkin;
using BelroDor.Integration;
using BelroDor.Projects;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.RemoteScopes;
using BelroDor.Tracing;
using BelroDor.Utils;
using System;
using System.Linq;
using System.Text;

namespace BelroDor.Tasks
{
    [BelroDorTask(2, OnDemandResolved = true)]
    public class CreateScenariosFromTestCasesTask : BelroDorTaskBase
    {
        private readonly BelroDorSettings _settings;
        private readonly BelroDorTracer _tracer;
        private readonly RemoteScopeManager _remoteScopeManager;
        /// <summary>
        /// Here it only computes the remote hash printed before each file's content.
        /// </summary>
        protected readonly ISyncHashCalculator SyncHashCalculator;
        private readonly PullSynchronizer _synchronizer;
        private readonly IRemoteTestCaseParser _remoteTestCaseParser;

        /// <summary>
        /// Holds the source reference of a single written file; one instance is created per test
        /// case.
        /// </summary>
        class AddedItem
        {
            public ISourceReference SourceReference { get; set; }
        }

        public CreateScenariosFromTestCasesTask(RemoteScopeManager remoteScopeManager, BelroDorSettings settings, BelroDorTracer tracer,
            ISyncHashCalculator syncHashCalculator, PullSynchronizer synchronizer, IRemoteTestCaseParser remoteTestCaseParser)
        {
            _remoteScopeManager = remoteScopeManager;
            _settings = settings;
            _tracer = tracer;
            SyncHashCalculator = syncHashCalculator;
            _synchronizer = synchronizer;
            _remoteTestCaseParser = remoteTestCaseParser;
        }

        public override TaskResult Perform(CommandContext context)
        {
            // Skipped rather than failed when no remote scope was loaded or the setting is off.
            if (!PrepareLoadRemoteScopeTask.IsRemoteScopeLoaded(context) || !_settings.EnableCreatingNewLocalTestCases)
                return TaskResult.Skipped;

            try
            {
                context.Tracer.TraceTaskStartMessage(this, $"Creating scenarios from new test cases in {_remoteScopeManager.Description}...");

                var remainingTestCases = _remoteScopeManager.GetRemainingTestCases();
                if (remainingTestCases.Any())
                {
                    ProcessRemainingTestCases(remainingTestCases, context);
                    // The count is reported only after every file has been written; an error
                    // midway leaves the earlier files on disk and goes to the catch below.
                    context.Tracer.TraceTaskDoneMessage(this, $"{remainingTestCases.Length} Scenarios created.", TraceHighlight.Positive);
                }
                else
                    context.Tracer.TraceTaskDoneMessage(this, $"No new Test Cases found.", TraceHighlight.Negative);

                return TaskResult.Completed;
            }
            catch (Exception ex) when (ex.IsNormalError())
            {
                context.Tracer.TraceTaskDoneWithError(this, "Failed", ex);
                return TaskResult.WorkItemSynchronizationError;
            }
        }

        private void ProcessRemainingTestCases(ManagedWorkItemSynchronizer[] remainingTestCases, CommandContext context)
        {
            // The dialect and keyword parser are built once from the default document language and
            // shared by all test cases.
            var dialect = new EnhancedGherkinDialectProvider(context.Settings.DefaultDocumentLanguage.Name).DefaultDialect;
            var keywordParser = new GherkinKeywordParser(dialect);
            // Empty, so each path is just the file name, which Project.GetFullPath then resolves;
            // test case 123 becomes 123.feature.
            var directoryOfFolders = "";
            foreach (var managedWorkItemSynchronizer in remainingTestCases)
            {
                var addedItem = new AddedItem();

                WriteLine($"Not synchronized test case: #{managedWorkItemSynchronizer.Id}, creating feature file {managedWorkItemSynchronizer.Id}.feature");

                var addedWorkItemSourceData = _remoteTestCaseParser.ParseSourceData(managedWorkItemSynchronizer.WorkItem, keywordParser);
                var syncHash = SyncHashCalculator.CalculateForRemote(addedWorkItemSourceData);

                string content = _synchronizer.GetFeatureFileContent(dialect, managedWorkItemSynchronizer, addedWorkItemSourceData, _settings.AddDescriptionForNewFeatureFiles);

                WriteLine();
                WriteLine("***** REMOTE: (hash: " + syncHash.GetDiagHashRepresentation() + ")");
                WriteLine(content);
                WriteLine("*****");
                addedItem.SourceReference = new GenericSourceFile(IO.Path.Combine(directoryOfFolders, $"{managedWorkItemSynchronizer.Id}.feature"), "Gherkin");
                var fullPath = context.Project.GetFullPath(addedItem.SourceReference);
                // Written as UTF-8 through the context file system.
                context.FileSystem.File.WriteAllText(fullPath, content, Encoding.UTF8);
            }
        }

        private void WriteLine(string message = "") => _tracer.TraceTaskMessage(this, message);
    }
}
