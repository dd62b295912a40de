/*
 * Entry point of the sync command. Main returns what ConsoleUtils.ConsoleMain returns after it
 * parses the arguments into ConsoleSyncOptions and runs the callback. The callback consolidates
 * the options, copies them into SyncSettings, plugs in factories for the TFS connector and the
 * project loader, and runs the synchronizer. It yields 10 when synchronization reported errors and
 * 0 otherwise.
 */
using BelroDor.MTM.Interfaces;
using System.Globalization;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.Synchronizer;
using BelroDor.MTM.TfsIntegration;

namespace BelroDor.MTM.CLI
{
    public class Program
    {
        static int Main(string[] args)
        {
            return ConsoleUtils.ConsoleMain<ConsoleSyncOptions>(args, opt =>
            {
                // Must run first: it may switch automation off, and SetAutomation and
                // SkipAutomationForTags below read the result.
                opt.Consolidate();

                // Initializers run in the order written, so the feature list is read from standard
                // input before GetPassword may prompt. Option errors thrown by getters, such as
                // missing files, also surface here.
                var settings = new SyncSettings
                {
                    ProjectFilePath = opt.GetProjectFilePath(),
                    RootFolder = opt.GetRootFolder(),
                    FeatureFileList = opt.GetFeatureFileList(),
                    TfsCollectionUrl = opt.GetTfsCollectionUrl(),
                    TeamProjectName = opt.GetProjectName(),
                    IsVsts = opt.GetIsVsts(),
                    UserName = opt.GetUserName(),
                    Password = opt.GetPassword(),
                    DefaultCulture = new CultureInfo("en-US"),
                    TestCaseTagPrefix = "tc:",
                    SetAutomation = !opt.GetSkipAutomation(),
                    SkipAutomationForTags = opt.GetSkipAutomatonForTags(),
                    TagFilter = opt.GetTagFilter(),
                    WorkItemLinkPrefixes = opt.GetWorkItemLinkPrefixes(),
                    BuildServerMode = opt.BuildServerMode,
                    SpecFlowGeneratorFolder = opt.GetSpecFlowGeneratorFolder(),
                    TestSuite = opt.GetTestSuite(),
                    ModifiedTestCaseState = opt.GetModifiedTestCaseState(),
                    AreaPathForCreate = opt.GetAreaPathForCreate(),
                    IterationPathForCreate =  opt.GetIterationPathForCreate(),
                    BackSync = opt.BackSync,
                    LicenseFilePath =  opt.GetLicenseFilePath(),
                    Verbose = opt.Verbose,
                    DisableStats = opt.DisableStats,
                    UseExpectedResultForThenSteps = opt.UseExpectedResultForThenSteps,
                    SynchronizeDataTableAsPlainText = opt.GetSynchronizeDataTableAsPlainText(),
                    ForceSynchonizationLevel = opt.GetForceSynchonizationLevel(),
                    PrefixBackgroundSteps = opt.GetPrefixBackgroundSteps(),
                    BranchTagPrefix = opt.GetBranchTagPrefix()
                };

                // The factories close over settings, so each object is built only when the
                // synchronizer asks for it. By then it sees the finished settings, including the
                // suite handler set below.
                settings.CreateTfsConnector = () => new TfsConnector(settings);

                settings.CreateSyncProjectLoader = () =>
                {
                    // The file-list loader is chosen only when no project file was named and a
                    // list exists. In every other case, including the detect-from-current-folder
                    // default, the SpecFlow project loader is used.
                    if (string.IsNullOrEmpty(settings.ProjectFilePath) && settings.FeatureFileList != null)
                        return new FileListProjectLoader(settings);

                    return new SpecFlowProjectFileLoader(settings);
                };

                // Throws when --backSyncNewTestCases is given without --backSync or a test suite;
                // when valid, a handler for the suite's remaining test cases is set.
                if (opt.GetBackSyncNewTestCases())
                {
                    settings.TestSuiteRemainingTestCasesSinchronization = new CreateSceanriosFromRemainingTestCasesSinchronization();
                }

                return PerformMainAction(settings);
            });
        }

        private static int PerformMainAction(SyncSettings settings)
        {
            var projectSynchronizer = new ProjectSynchronizer(settings);

            projectSynchronizer.SynchronizeScenarios();

            settings.OutputWriter.WriteLine();

            // Example: 5 definitions, 8 scenarios and 2 skipped give '5 scenario definitions (8
            // scenarios) synchronized, 2 skipped.'; with none skipped, the suffix is left out.
            var infoLine = string.Format("{0} scenario definitions ({1} scenarios) synchronized{2}.",
                projectSynchronizer.SynchronzedScenarioDefinitions,
                projectSynchronizer.SynchronzedScenarios,
                projectSynchronizer.SkippedScenarioDefinitions == 0 ? "" : string.Format(", {0} skipped", projectSynchronizer.SkippedScenarioDefinitions));

            if (projectSynchronizer.HasSyncErrors)
                settings.OutputWriter.WriteLine("Synchrnoization finished with errors. " + infoLine);
            else
                settings.OutputWriter.WriteLine("Synchrnoization finished successfully. " + infoLine);

            return projectSynchronizer.HasSyncErrors ? 10 : 0;
        }
    }
}
