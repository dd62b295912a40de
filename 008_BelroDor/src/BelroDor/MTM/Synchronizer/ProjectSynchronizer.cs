/*
 * Runs a whole synchronization: checks the license, opens a TFS connection, loads the project,
 * then walks every feature file and each scenario definition in it through ScenarioSynchronizer.
 * For each file it parses, builds an updater over the parsed document, syncs scenarios, makes sure
 * the feature is tagged with the configured TFS project URL, then flushes edits and runs the
 * feature file generator. When a scenario result is UseRemote or Retry, pending edits are flushed
 * and the file is reparsed so later positions match the new text. Counters of synchronized and
 * skipped definitions drive the license limits and the tracked statistics.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Gherkin;
using Gherkin.Ast;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.EventTracking;
using BelroDor.MTM.Interfaces.TfsIntegration;
using BelroDor.MTM.Licensing;
using BelroDor.MTM.Synchronizer.Excel;
using BelroDor.MTM.Synchronizer.Generator;
using TechTalk.SpecFlow.Generator.Configuration;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Parser;
using ScenarioDefinition = Gherkin.Ast.StepsContainer;

namespace BelroDor.MTM.Synchronizer
{
    public class ProjectSynchronizer : IProjectSynchronizer
    {
        ScenarioSynchronizer scenarioSynchronizer;
        /// <summary>
        /// Replaced, together with gherkinDialect, on every ParseFeatureFile, so it always belongs
        /// to the file being processed.
        /// </summary>
        IFeatureFileUpdater updater;
        GherkinDialect gherkinDialect;
        IFeatureFileGenerator featureFileGenerator;
        int skippedScenarioDefinitions;
        /// <summary>
        /// These counters add up over every file this instance processes; nothing here resets them.
        /// </summary>
        int synchronzedScenarioDefinitions;
        int synchronzedScenarios;
        LicenseInfo license;

        public SpecFlowGherkinParser GherkinParser { get; private set; }
        public SyncSettings Settings { get; private set; }
        public bool HasSyncErrors { get; set; }
        public IBddProject BddProject { get; private set; }
        public int SynchronzedScenarioDefinitions { get { return synchronzedScenarioDefinitions; } }
        public int SynchronzedScenarios { get { return synchronzedScenarios; } }
        public int SkippedScenarioDefinitions { get { return skippedScenarioDefinitions; } }

        public ProjectSynchronizer(SyncSettings settings)
        {
            Settings = settings;
            if (settings.DisableStats)
                EventTracker.Disable();
        }

        public void SynchronizeScenarios()
        {
            // Without a license file the run uses a Free license with DateTime.MaxValue as expiry,
            // so expiry never limits it.
            this.license = LicenseReader.ReadLicenseFromFile(Settings.LicenseFilePath, false) ??
                new LicenseInfo {LicenseProduct = LicenseProduct.BelroDorForMtm,LicenseType = LicenseType.Free,ExpirationDate = DateTime.MaxValue};
            if (this.license.LicenseProduct != LicenseProduct.BelroDorForMtm)
                throw new InvalidLicenseException("The license is not valid for this product!");
            // License types are compared by their order, so only Standard and higher may run
            // two-way sync.
            if (Settings.BackSync && this.license.LicenseType < LicenseType.Standard)
            {
                EventTracker.TrackBackSyncLimit(this.license.LicenseType);
                throw new BelroDorException("Your license type does not allow two-way synchronization.");
            }
            PrintLicense(this.license);
            
            EventTracker.TrackSyncStart(Settings.BuildServerMode, Settings.BackSync, Settings.SetAutomation);
            try
            {
                // The connector lives only for this run; the parser built here may be swapped for
                // the Excel-aware one once the project is loaded.
                using (var connector = Settings.CreateTfsConnector())
                {
                    GherkinParser = new SpecFlowGherkinParser(Settings.DefaultCulture);
                    scenarioSynchronizer = new ScenarioSynchronizer(new SimpleTestMethodLocator(), connector.GetTestCaseManager(), Settings);

                    SynchronizeScenariosInternal();
                }
            }
            catch (Exception ex)
            {
                // Any failure is tracked and rethrown unchanged, stack included.
                EventTracker.TrackError(ex);
                throw;
            }
        }

        private void PrintLicense(LicenseInfo license)
        {
            if (license.LicenseType == LicenseType.Free)
            {
                Settings.OutputWriter.WriteLine("Free mode, limitations applied. Please check plans at http://licensing.example/plans.");
                Settings.OutputWriter.WriteLine();
            }
            else
            {
                var scope = license.Scope == null ? "" : string.Format(" ({0})", license.Scope);
                Settings.OutputWriter.WriteLine(string.Format("{0} license for {1}{2}", license.LicenseType, license.IssuedTo, scope));
                Settings.OutputWriter.WriteLine();
            }
        }

        void SynchronizeScenariosInternal()
        {
            BddProject = Settings.CreateSyncProjectLoader().LoadProject();
            // Excel-enabled projects also get ExcelExamplesFeatureFileUpdater in CreateUpdater and
            // patched documents in ParseFeatureFile.
            if (BddProject.UsesSpecFlowPlusExcel)
                GherkinParser = new ExcelExamplesGherkinParser(Settings.DefaultCulture);
            var featureFileCount = BddProject.FeatureFiles.Count();
            Settings.OutputWriter.WriteLine(string.Format("Loaded {0} feature files from project '{1}'.", featureFileCount, Path.GetFileName(Settings.ProjectFilePath)));

            EventTracker.TrackProjectLoad("SpecFlow", featureFileCount);
            
            featureFileGenerator = this.featureFileGenerator = CreateFeatureFileGenerator();
            // The generator is disposed even when a file throws, but SaveTestSuite runs only if
            // every file finished without an exception.
            try
            {
                // Receives this synchronizer before any file is processed.
                Settings.TestSuiteRemainingTestCasesSinchronization.Initialize(this);
                SynchronizeFeatureFiles();

                scenarioSynchronizer.SaveTestSuite();
            }
            finally
            {
                if (featureFileGenerator != null)
                    featureFileGenerator.Dispose();
            }

            EventTracker.TrackSync(synchronzedScenarioDefinitions, synchronzedScenarios);
        }

        IFeatureFileGenerator CreateFeatureFileGenerator()
        {
            if (BddProject.IsSpecFlowProject)
                return new RemoteFeatureFileGenerator(Settings, BddProject.AsSpecFlowProjectForSynchronizingAutomation());
            return new NullFeatureFileGenerator();
        }

        private void SynchronizeFeatureFiles()
        {
            foreach (var featureFile in BddProject.FeatureFiles)
            {
                SynchronizeFeatureFile(featureFile);
            }
        }

        /// <summary>
        /// forceGeneration runs the generator even when no edit is pending.
        /// </summary>
        public void SynchronizeFeatureFile(FeatureFileInput featureFile, bool forceGeneration = false)
        {
            Settings.OutputWriter.WriteLine("Processing feature file: " + featureFile.ProjectRelativePath);
           
            try
            {
                // Only ParserException is caught, marking an error and skipping the file;
                // BelroDorException from unreadable files ends the run.
                ParseFeatureFile(featureFile);
            }
            catch (ParserException ex)
            {
                HasSyncErrors = true;
                Settings.OutputWriter.WriteLine(ex.Message);
                Settings.OutputWriter.WriteLine("Error: Invalid feature file -- skipping...");
                return;
            }

            var feature = updater.Document.Feature as SpecFlowFeature;
            if (feature == null)
            {
                Settings.OutputWriter.WriteLine("The file does not contain feature element -- skipped.");
                return;
            }

            if (!feature.ScenarioDefinitions.Any())
            {
                Settings.OutputWriter.WriteLine("The file does not contain scenarios -- skipped.");
                return;
            }

            // The finally writes edits made before an exception, such as a license limit hit
            // mid-file. The URL tag is checked only when something changed in a SpecFlow project.
            try
            {
                SynchronizeScenarios(featureFile);
            }
            finally
            {
                var tagOk = true;
                if (updater.IsDirty && BddProject.IsSpecFlowProject)
                    tagOk = EnsureTfsUrlTag();

                // When the tag check fails, the pending edits are not written, and the next
                // ParseFeatureFile replaces the updater.
                if (tagOk)
                    FlushUpdater(featureFile, forceGeneration);
            }
        }

        /// <summary>
        /// In build server mode a missing or different URL tag is only reported and false is
        /// returned, so the caller does not flush the file's pending edits.
        /// </summary>
        private bool EnsureTfsUrlTag()
        {
            var url = Utils.GetProjectUrl(updater.Document.Feature);
            // The URL is compared case-insensitively. A different URL tag is removed and the
            // configured one added, both queued against the same content snapshot.
            if (url == null || !url.Equals(Settings.TfsProjectUrl, StringComparison.InvariantCultureIgnoreCase))
            {
                if (Settings.BuildServerMode)
                {
                    Settings.OutputWriter.WriteLine("TFS Project URL tag not found, skipping file because of --updateOnly option specified.");
                    return false;
                }
    
                if (url != null)
                    updater.RemoveFeatureTag(Utils.GetTfsTagName(url));
                updater.AddFeatureTag(Utils.GetTfsTagName(Settings.TfsProjectUrl));
            }
            return true;
        }

        private void FlushUpdater(FeatureFileInput featureFile, bool forceGeneration = false)
        {
            if (updater.IsDirty || forceGeneration)
            {
                if (updater.IsDirty)
                    updater.Flush();
                // The generator runs after the flush, so it sees the file as just written.
                featureFileGenerator.GenerateFeatureFile(featureFile);
            }
        }

        private void SynchronizeScenarios(FeatureFileInput featureFile)
        {
            var context = new ScenarioDefinitionContext(BddProject, featureFile, updater.Document, gherkinDialect, Settings);
            // The loop ends when Next returns null after the file's last scenario definition.
            while (context != null)
            {
                ScenarioSyncAction action = scenarioSynchronizer.SynchronizeScenarioDefinition(context, updater);
                IncrementSynchronizedScenarios(context.ScenarioDefinition, action);
                if (action == ScenarioSyncAction.UseRemote || action == ScenarioSyncAction.Retry)
                {
                    //need to reparse outline
                    FlushUpdater(featureFile);
                    // Reparsing builds a fresh updater over the written file; Retry rebuilds the
                    // context from that document, and the flag tells it whether the action was
                    // Retry or UseRemote.
                    ParseFeatureFile(featureFile);
                    var newContext = context.Retry(updater.Document, action == ScenarioSyncAction.Retry);
                    // When Retry yields null, control falls through to the Fail check and moves on
                    // with Next.
                    if (newContext != null)
                    {
                        Settings.OutputWriter.WriteLine(string.Format("Re-synchronizing scenario '{0}'...", context.ScenarioDefinition.Name));
                        context = newContext;
                        continue;
                    }
                }
                if (action == ScenarioSyncAction.Fail)
                    HasSyncErrors = true;

                context = context.Next();
            }
        }

        /// <summary>
        /// Skip only bumps the skipped counter. An outline counts one scenario per body row across
        /// all its Examples, e.g. blocks of 3 and 2 rows add 5; an outline without rows adds 0.
        /// </summary>
        private void IncrementSynchronizedScenarios(ScenarioDefinition scenarioDefinition, ScenarioSyncAction action)
        {
            if (action == ScenarioSyncAction.Skip)
            {
                skippedScenarioDefinitions++;
                return;
            }

            var scenarioOutline = scenarioDefinition as ScenarioOutline;
            var actualScenariosInLoop = scenarioDefinition is ScenarioOutline ? scenarioOutline.Examples.SelectMany((e) => e.TableBody).Count() : 1;
            synchronzedScenarioDefinitions++;
            synchronzedScenarios += actualScenariosInLoop;
            // License types are compared by order. Limits are checked after each definition, so
            // the exception can stop a file midway.
            if (this.license.LicenseType <= LicenseType.Enterprise && synchronzedScenarios > LicenseInfo.ENTERPRISE_SCENARIO_LIMIT)
            {
                EventTracker.TrackLimitHit(this.license.LicenseType, synchronzedScenarioDefinitions);
                throw new BelroDorException(string.Format("Your license type does not allow synchronizing more than {0} scenarios (scenario outlines count as multiple scenarios based on the number of examples).", LicenseInfo.ENTERPRISE_SCENARIO_LIMIT));
            }
            // Since these are <= comparisons, Standard and lower license types hit both
            // checks, and the Enterprise limit is tested first.
            if (this.license.LicenseType <= LicenseType.Standard && synchronzedScenarios > LicenseInfo.PROFESSIONAL_SCENARIO_LIMIT)
            {
                EventTracker.TrackLimitHit(this.license.LicenseType, synchronzedScenarioDefinitions);
                throw new BelroDorException(string.Format("Your license type does not allow synchronizing more than {0} scenarios (scenario outlines count as multiple scenarios based on the number of examples).", LicenseInfo.PROFESSIONAL_SCENARIO_LIMIT));
            }
        }

        /// <summary>
        /// Replacing the updater drops any edits still queued on the old one; the dialect is null
        /// when the document has no feature.
        /// </summary>
        void ParseFeatureFile(FeatureFileInput featureFile)
        {
            var document = ParseFeatureFile(GherkinParser, BddProject.GetFullPath(featureFile), BddProject);
            updater = CreateUpdater(document, BddProject);
            gherkinDialect = document.Feature == null ? null : GherkinParser.DialectProvider.GetDialect(document.Feature.Language, null);
        }

        private static IFeatureFileUpdater CreateUpdater(SpecFlowDocument document, IBddProject bddProject)
        {
            if (bddProject.UsesSpecFlowPlusExcel)
                return new ExcelExamplesFeatureFileUpdater(document);
            return new FeatureFileUpdater(document);
        }

        public static SpecFlowDocument ParseFeatureFile(SpecFlowGherkinParser gherkinParser, string featureFilePath, IBddProject bddProject)
        {
            SpecFlowDocument specFlowDocument;
            try
            {
                // FileShare.ReadWrite allows reading while another process has the file open for
                // writing.
                using (var fs = new FileStream(featureFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                    specFlowDocument = gherkinParser.Parse(sr, new SpecFlowDocumentLocation(featureFilePath));
            }
            catch (FileNotFoundException) { throw new BelroDorException(String.Format("Unable to find feature file: {0}", featureFilePath)); }
            catch (IOException ex) { throw new BelroDorException(String.Format("Unable to read feature file: {0}", featureFilePath), ex); }

            if (bddProject.UsesSpecFlowPlusExcel)
                specFlowDocument = ApplyExcelExamples(specFlowDocument);

            return specFlowDocument;
        }

        /// <summary>
        /// Works by reflection: TagFilterMatcher is found by assembly-qualified name and the
        /// patcher type in the plugin assembly, and a missing type throws. PatchDocument is called
        /// with a default SpecFlowProjectConfiguration, and its result replaces the document.
        /// </summary>
        private static SpecFlowDocument ApplyExcelExamples(SpecFlowDocument specFlowDocument)
        {
            var assembly = LoadSpecFlowPlusExcelPlugin();
            var tagFilterMatcherType = Type.GetType("TechTalk.SpecFlow.Generator.UnitTestConverter.TagFilterMatcher, TechTalk.SpecFlow.Generator", throwOnError: true);
            var excelPatcherType = assembly.GetType("SpecFlow.Plus.Excel.SpecFlowPlugin.ExcelExamples.ExcelExamplesFeaturePatcher", throwOnError: true);

            var filterMatcher = (ITagFilterMatcher)Activator.CreateInstance(tagFilterMatcherType);
            var excelPatcher = Activator.CreateInstance(excelPatcherType, new SpecFlowProjectConfiguration(), filterMatcher);
            var r = (SpecFlowDocument)excelPatcher.GetType().GetMethod("PatchDocument").Invoke(excelPatcher, new object[] { specFlowDocument });
            return r;
        }

        /// <summary>
        /// Looks first beside the executing assembly, then under two levels up for folders named
        /// "SpecFlow.Plus.Excel.*". It takes the folder whose name sorts last and uses its tools
        /// subfolder; if the DLL is still absent it throws.
        /// </summary>
        internal static Assembly LoadSpecFlowPlusExcelPlugin()
        {
            string specFlowPlusName = "SpecFlow.Plus.Excel.SpecFlowPlugin.dll";
            var entryAssemblyLocation = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            string dllSearchPath = entryAssemblyLocation;
            if (!File.Exists(Path.Combine(dllSearchPath, specFlowPlusName)))
            {
                //search the newest version of specflow+orange nuget package
                var newestPackageFolder = Directory.GetDirectories(Path.Combine(entryAssemblyLocation, "..", ".."), "SpecFlow.Plus.Excel.*")
                    .OrderByDescending(d => d).FirstOrDefault();
                if (newestPackageFolder != null)
                    dllSearchPath = Path.GetFullPath(Path.Combine(newestPackageFolder, "tools"));
            }
            if (!File.Exists(Path.Combine(dllSearchPath, specFlowPlusName)))
                throw new BelroDorException(String.Format("Unable to find SpecFlow+ Excel package at '{0}'.", dllSearchPath));

            var assembly = Assembly.LoadFrom((Path.Combine(dllSearchPath, specFlowPlusName)));
            return assembly;
        }
    }
}
