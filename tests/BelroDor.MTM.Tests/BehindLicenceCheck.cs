using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Licensing;
using BelroDor.MTM.Synchronizer;
using BelroDor.MTM.TfsIntegration;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using TechTalk.SpecFlow.Parser;

namespace BelroDor.MTM.Tests
{
    /// <summary>
    /// A back sync run (-b) of the program's own ProjectSynchronizer from the step that follows its
    /// licence check, which a run without a licence file does not pass: what SynchronizeScenarios
    /// sets once the check has passed is set by reflection (no licence file is made).
    /// </summary>
    public static class BehindLicenceCheck
    {
        /// <summary>Synchronizes the run's project with back sync on and returns what it printed.</summary>
        public static string Synchronize(ProgramRun run, Action<SyncSettings> configure = null)
        {
            var output = new StringWriter();
            var settings = new SyncSettings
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
                OutputWriter = output
            };
            configure?.Invoke(settings);
            settings.CreateTfsConnector = () => new TfsConnector(settings);
            settings.CreateSyncProjectLoader = () => new SpecFlowProjectFileLoader(settings);

            var synchronizer = new ProjectSynchronizer(settings);
            using (var connector = settings.CreateTfsConnector())
            {
                const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
                typeof(ProjectSynchronizer).GetField("license", Private).SetValue(synchronizer,
                    new LicenseInfo { LicenseProduct = LicenseProduct.BelroDorForMtm, LicenseType = LicenseType.Standard, ExpirationDate = DateTime.MaxValue });
                typeof(ProjectSynchronizer).GetProperty("GherkinParser").SetValue(synchronizer, new SpecFlowGherkinParser(settings.DefaultCulture));
                typeof(ProjectSynchronizer).GetField("scenarioSynchronizer", Private).SetValue(synchronizer,
                    new ScenarioSynchronizer(new SimpleTestMethodLocator(), connector.GetTestCaseManager(), settings));
                typeof(ProjectSynchronizer).GetMethod("SynchronizeScenariosInternal", Private).Invoke(synchronizer, null);
            }
            return output.ToString();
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
    }
}
