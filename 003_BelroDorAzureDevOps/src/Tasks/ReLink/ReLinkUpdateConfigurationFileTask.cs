/*
 * Rewrites the configuration file so that its test suite and test plan references point at the
 * clones recorded by an earlier re-link clone operation, which is held in the shared
 * ReLinkContext. Perform gets a writer through the provider and stores it on the
 * SynchronizationContext. It fails when there is no destination plan ID and skips when no scenario
 * was re-linked. It then updates the remote and publish-test-results suite sections and, when the
 * feature is enabled, each multi-suite publish entry. Each original suite is matched to its clone
 * by numeric ID or by name. The collected changes are traced and then saved unless dry-run mode is
 * on.
 */
using System.Linq;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Configuration.CustomizationsConfiguration;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Tasks.Infrastructure;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(TaskPhase.ReLinkUpdateConfigurationFileTask)]
    public class ReLinkUpdateConfigurationFileTask : BelroDorTaskBase
    {
        private readonly ReLinkContext _reLinkContext;
        private readonly IBelroDorConfigFileWriterProvider _configFileWriterProvider;

        public ReLinkUpdateConfigurationFileTask(IBelroDorConfigFileWriterProvider configFileWriterProvider, ReLinkContext reLinkContext)
        {
            _configFileWriterProvider = configFileWriterProvider;
            _reLinkContext = reLinkContext;
        }

        public override TaskResult Perform(SynchronizationContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Updating configuration file with the cloned Test Plan or Test Suites...");

            // The writer is put on the context before the checks below, so it stays set even when
            // the task fails or is skipped.
            var configFileWriter = _configFileWriterProvider.CreateWriter(context);
            context.ConfigFileWriter = configFileWriter;
            context.Tracer.TraceTaskMessage(this, $"Configuration file {context.ConfigFileWriter.FilePath} loaded.");

            // Every testPlanId written below comes from this identifier, so the task returns
            // FailedAndContinue instead of writing values that cannot be resolved.
            if (_reLinkContext.DestinationTestPlanId == null)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Could not find destination Test Plan ID of the clone operation.", TraceHighlight.Error);
                return TaskResult.FailedAndContinue;
            }

            if (context.SummaryAggregator.SuccessfulScenarios == 0)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped because no scenarios have been actually re-linked.", TraceHighlight.Warning);
                return TaskResult.Skipped;
            }

            var configuration = context.Settings.Configuration;
            UpdateTestSuiteConfiguration(configuration.Remote.TestSuite, "remote/testSuite", configFileWriter);
            UpdateTestSuiteConfiguration(configuration.PublishTestResults.TestSuite, "publishTestResults/testSuite", configFileWriter);

            if (configuration.Customizations.MultiSuitePublishTestResults.Enabled)
            {
                // Each entry is paired with its position, so that an indexed path such as
                // suites[2] for the third entry targets the same list slot in the file.
                foreach (var suiteRef in configuration.Customizations.MultiSuitePublishTestResults.Suites.Select((s, i) => new { Ref = s, Index = i }))
                {
                    // An entry such as "#123" holds a numeric suite ID and is rewritten as "#"
                    // plus the clone's ID. When the part after "#" is not an integer, the entry is
                    // left unchanged.
                    if (suiteRef.Ref.StartsWith("#"))
                    {
                        if (int.TryParse(suiteRef.Ref.Substring(1), out int suiteId))
                        {
                            var testSuiteClone = FindSuiteCloneById(suiteId);
                            if (testSuiteClone != null)
                                configFileWriter.SetConfigValue($"customizations/multiSuitePublishTestResults/suites[{suiteRef.Index}]", $"#{testSuiteClone.Id}");
                        }
                    }
                    else
                    {
                        // Any other entry is treated as a suite name and is replaced by the
                        // clone's name when a clone with that original name is found.
                        var testSuiteClone = FindSuiteCloneByName(suiteRef.Ref);
                        if (testSuiteClone != null)
                            configFileWriter.SetConfigValue($"customizations/multiSuitePublishTestResults/suites[{suiteRef.Index}]", testSuiteClone.Name);
                    }
                }

                // The plan ID is written whenever the feature is enabled, even when no suite entry
                // matched a clone.
                configFileWriter.SetConfigValue($"customizations/multiSuitePublishTestResults/testPlanId", GetIdForConfig(_reLinkContext.DestinationTestPlanId));
            }

            if (context.ConfigFileWriter.AppliedChanges.Any())
            {
                // Each applied change is traced as an indented key=value line before anything is
                // saved.
                context.Tracer.TraceTaskMessage(this, $"Applying changes..." + System.Environment.NewLine + string.Join(System.Environment.NewLine, context.ConfigFileWriter.AppliedChanges.Select(c => $"  {c.Key}={c.Value}")));
                // In dry-run mode the changes are still traced and the task still reports success,
                // but the file is not written.
                if (context.Settings.IsDryRun)
                    context.Tracer.TraceInformation($"Skip updating configuration file because dry-run mode is enabled.");
                else 
                    context.ConfigFileWriter.Save();
                
                context.Tracer.TraceTaskDoneMessage(this, "Done.", TraceHighlight.Success);
            }
            else
                context.Tracer.TraceTaskDoneMessage(this, "No change was needed.", TraceHighlight.Warning);

            return TaskResult.Completed;
        }

        /// <summary>
        /// Does nothing for a null section. The ID is replaced only when a clone of that ID exists.
        /// The name is replaced only when a clone is found by that name and its name differs. The
        /// plan ID is written in every case.
        /// </summary>
        private void UpdateTestSuiteConfiguration(TestSuiteConfiguration testSuiteConfiguration, string basePath, BelroDorConfigFileWriter configFileWriter)
        {
            if (testSuiteConfiguration != null)
            {
                if (testSuiteConfiguration.Id != null)
                {
                    var testSuiteClone = FindSuiteCloneById(testSuiteConfiguration.Id.Value);
                    if (testSuiteClone != null)
                        configFileWriter.SetConfigValue(basePath + "/id", GetIdForConfig(testSuiteClone.Id));
                }

                if (testSuiteConfiguration.Name != null)
                {
                    var testSuiteClone = FindSuiteCloneByName(testSuiteConfiguration.Name);
                    if (testSuiteClone != null && testSuiteClone.Name != testSuiteConfiguration.Name)
                        configFileWriter.SetConfigValue(basePath + "/name", testSuiteClone.Name);
                }

                configFileWriter.SetConfigValue(basePath + "/testPlanId", GetIdForConfig(_reLinkContext.DestinationTestPlanId));
            }
        }

        /// <summary>
        /// Wraps the number as an identifier of an existing suite and returns the first recorded
        /// clone whose source key has an equal Id, or null when there is none.
        /// </summary>
        private TestSuiteConfigReference FindSuiteCloneById(int id)
        {
            var suiteId = TestSuiteIdentifier.CreateExisting(id);
            return _reLinkContext.CloneOperationDetails.TestSuiteClones
                .Where(c => c.Key.Id == suiteId)
                .Select(c => c.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Compares names with case-sensitive ordinal equality. When several source suites share a
        /// name, the first clone in enumeration order is returned.
        /// </summary>
        private TestSuiteConfigReference FindSuiteCloneByName(string name)
        {
            return _reLinkContext.CloneOperationDetails.TestSuiteClones
                .Where(c => c.Key.Name == name)
                .Select(c => c.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// A real identifier is written as a numeric ID, while a dry-run identifier is written as
        /// its string form. Perform passes DestinationTestPlanId here only after its null check.
        /// </summary>
        private object GetIdForConfig(WorkItemIdentifier identifier)
        {
            if (!identifier.IsDryRun)
                return identifier.GetExistingNumericId();

            return identifier.ToString();
        }

        public static bool ShouldUpdateConfigurationFile(SynchronizationContext context)
        {
            // Resolves the provider from the object container, so the answer depends on the
            // registration there and not on any task instance.
            return context.ObjectContainer.Resolve<IBelroDorConfigFileWriterProvider>().CanProvideWriter(context);
        }
    }
}
