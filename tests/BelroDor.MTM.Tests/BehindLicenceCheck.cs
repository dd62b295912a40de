using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.Synchronizer;
using BelroDor.MTM.Synchronizer.Excel;
using BelroDor.MTM.Synchronizer.Generator;
using BelroDor.MTM.TfsIntegration;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// What a back sync run (-b) does once past the licence check, which a run without a licence
    /// file does not pass: the program's own TfsConnector, project loader and ScenarioSynchronizer,
    /// joined the way ProjectSynchronizer joins them (each scenario of each feature file, a scenario
    /// taken from the server parsed again and re-synchronized, the test suite saved last).
    /// </summary>
    public sealed class BehindLicenceCheck : IProjectSynchronizer, IDisposable
    {
        private readonly ITfsConnector connector;
        private readonly ScenarioSynchronizer synchronizer;
        private readonly IFeatureFileGenerator generator;

        public SyncSettings Settings { get; }
        public IBddProject BddProject { get; }
        public SpecFlowGherkinParser GherkinParser { get; }
        public StringWriter Output { get; } = new StringWriter();
        public List<ScenarioSyncAction> Actions { get; } = new List<ScenarioSyncAction>();

        public BehindLicenceCheck(ProgramRun run, Action<SyncSettings> configure = null)
        {
            Settings = new SyncSettings
            {
                ProjectFilePath = run.ProjectFile,
                TfsCollectionUrl = new Uri("http://localhost:8080/tfs/DefaultCollection"),
                TeamProjectName = "Calc",
                UserName = "me",
                Password = "pw",
                DefaultCulture = new CultureInfo("en-US"),
                TestCaseTagPrefix = "tc:",
                SetAutomation = true,
                WorkItemLinkPrefixes = new WorkItemLinkSpecification[0],
                BackSync = true,
                DisableStats = true,
                OutputWriter = Output
            };
            configure?.Invoke(Settings);
            Settings.CreateTfsConnector = () => new TfsConnector(Settings);
            Settings.CreateSyncProjectLoader = () => new SpecFlowProjectFileLoader(Settings);

            connector = Settings.CreateTfsConnector();
            synchronizer = new ScenarioSynchronizer(new SimpleTestMethodLocator(), connector.GetTestCaseManager(), Settings);
            BddProject = Settings.CreateSyncProjectLoader().LoadProject();
            GherkinParser = BddProject.UsesSpecFlowPlusExcel ? new ExcelExamplesGherkinParser(Settings.DefaultCulture) : new SpecFlowGherkinParser(Settings.DefaultCulture);
            generator = new RemoteFeatureFileGenerator(Settings, BddProject.AsSpecFlowProjectForSynchronizingAutomation());
            Settings.TestSuiteRemainingTestCasesSinchronization.Initialize(this);
        }

        public void SynchronizeAll()
        {
            foreach (var featureFile in BddProject.FeatureFiles.ToList())
                SynchronizeFeatureFile(featureFile);
            synchronizer.SaveTestSuite();
        }

        public void SynchronizeFeatureFile(FeatureFileInput featureFile, bool forceGeneration = false)
        {
            var path = BddProject.GetFullPath(featureFile);
            var updater = Parse(path);
            var dialect = GherkinParser.DialectProvider.GetDialect(updater.Document.Feature.Language, null);
            var context = new ScenarioDefinitionContext(BddProject, featureFile, updater.Document, dialect, Settings);
            while (context != null)
            {
                var action = synchronizer.SynchronizeScenarioDefinition(context, updater);
                Actions.Add(action);
                if (action == ScenarioSyncAction.UseRemote || action == ScenarioSyncAction.Retry)
                {
                    if (updater.IsDirty)
                        updater.Flush();
                    updater = Parse(path);
                    var retried = context.Retry(updater.Document, action == ScenarioSyncAction.Retry);
                    if (retried != null)
                    {
                        context = retried;
                        continue;
                    }
                }
                context = context.Next();
            }
            if (updater.IsDirty || forceGeneration)
            {
                if (updater.IsDirty)
                    updater.Flush();
                generator.GenerateFeatureFile(featureFile);
            }
        }

        private FeatureFileUpdater Parse(string path)
        {
            var document = ProjectSynchronizer.ParseFeatureFile(GherkinParser, path, BddProject);
            return BddProject.UsesSpecFlowPlusExcel ? new ExcelExamplesFeatureFileUpdater(document) : new FeatureFileUpdater(document);
        }

        /// <summary>A change made on the server by someone else: a new revision of the work item.</summary>
        public static void ChangeOnServer(int id, string field, object value)
        {
            var client = new WorkItemTrackingHttpClient(new Uri(ProgramRun.ProjectUrl), new VssBasicCredential("other", "pw"));
            client.UpdateWorkItemAsync(new JsonPatchDocument { new JsonPatchOperation { Operation = Operation.Add, Path = "/fields/" + field, Value = value } }, id).Wait();
        }

        public static int TestCaseId(ProgramRun run, string feature)
        {
            return int.Parse(System.Text.RegularExpressions.Regex.Match(run.ReadFeature(feature), @"@tc:(\d+)").Groups[1].Value);
        }

        public void Dispose()
        {
            generator.Dispose();
            connector.Dispose();
        }
    }
}
