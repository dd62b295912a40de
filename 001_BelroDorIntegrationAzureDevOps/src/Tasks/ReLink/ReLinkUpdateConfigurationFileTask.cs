/*
 * After a clone operation, rewrites the configuration file so that its test suite and test plan
 * references point to the cloned copies. It creates a config writer and stores it on the command
 * context. The task fails when the clone has no destination plan ID and skips when no local test
 * case was re-linked. It then repoints the remote scope suite, the publish suite and, when
 * multi-suite publishing is enabled, each listed suite, finding clones by original ID or name in
 * the clone operation's map. The collected changes are listed in the log and saved unless in
 * dry-run mode.
 */
using System;
using System.Linq;
using BelroDor.Configuration;
using BelroDor.Integration.AzureDevOps.TestPlans;
using BelroDor.Synchronization;
using BelroDor.Tasks.Infrastructure;
using BelroDor.Tasks.ReLink;
using BelroDor.Tracing;
using BelroDor.Utils;

namespace BelroDor.Integration.AzureDevOps.Tasks.ReLink
{
    [BelroDorTask(BelroDorTaskExecutionMode.Intermediate)]
    public class ReLinkUpdateConfigurationFileTask : BelroDorTaskBase
    {
        private readonly ReLinkContext _reLinkContext;
        private readonly IBelroDorConfigFileWriterProvider _configFileWriterProvider;
        private readonly AdoTestSuiteManager _testSuiteManager;

        public ReLinkUpdateConfigurationFileTask(
            IBelroDorConfigFileWriterProvider configFileWriterProvider,
            ReLinkContext reLinkContext,
            AdoTestSuiteManager testSuiteManager)
        {
            _configFileWriterProvider = configFileWriterProvider;
            _reLinkContext = reLinkContext;
            _testSuiteManager = testSuiteManager;
        }

        public override TaskResult Perform(CommandContext context)
        {
            context.Tracer.TraceTaskStartMessage(this, "Updating configuration file with the cloned Test Plan or Test Suites...");

            // The writer is stored on the context so the AppliedChanges check below, and any later
            // task, sees the same set of pending changes.
            var configFileWriter = _configFileWriterProvider.CreateWriter(context);
            context.ConfigFileWriter = configFileWriter;

            context.Tracer.TraceTaskMessage(this, $"Configuration file {context.ConfigFileWriter.FilePath} loaded.");

            // A missing destination plan is traced and also registered as an auxiliary asset error
            // so that it shows in the summary.
            if (_reLinkContext.DestinationTestPlanId == null)
            {
                var exception = new BelroDorException(
                    ErrorCode.ReLinkMissingDestinationTestPlanId,
                    "Could not find destination Test Plan ID of the clone operation.");
                context.Tracer.TraceTaskDoneWithError(this, "Failed.", exception);
                context.SummaryAggregator.RegisterAuxiliaryAssetError(
                    new TraceErrorItem(exception.Message, exception, exception.GetErrorId()));
                return TaskResult.UnexpectedError;
            }

            // When no local test case was re-linked, the configuration file is left untouched.
            if (context.SummaryAggregator.SucceededLocalTestCases == 0)
            {
                context.Tracer.TraceTaskDoneMessage(this, "Skipped because no scenarios have been actually re-linked.", TraceHighlight.Warning);
                return TaskResult.Skip;
            }
            
            var config = context.Settings.Configuration;

            UpdateTestSuiteConfiguration(config.Remote.Scope.TestSuite, "remote/scope/testSuite", configFileWriter);
            UpdateTestSuiteConfiguration(config.PublishTestResults.TestSuite, "publishTestResults/testSuite", configFileWriter);

            if (config.Customizations.MultiSuitePublishTestResults.Enabled)
            {
                // Each entry keeps its index so its rewrite targets the same array position; the
                // third entry, for example, writes suites[2].
                foreach (var suiteRef in config.Customizations.MultiSuitePublishTestResults.Suites.Select((s, i) => new { Suite = s, Index = i }))
                {
                    // ChangeById writes the clone as "#<id>" while ChangeByName writes the clone's
                    // name; when no clone is found the entry keeps its old value.
                    void ChangeById(int suiteId)
                    {
                        var suiteClone = FindSuiteCloneById(suiteId);
                        if (suiteClone != null)
                        {
                            configFileWriter.SetConfigValue($"customizations/multiSuitePublishTestResults/suites[{suiteRef.Index}]", $"#{suiteClone.Id}");
                        }
                    }

                    void ChangeByName(string suiteName)
                    {
                        var suiteClone = FindSuiteCloneByName(suiteName);
                        if (suiteClone != null)
                        {
                            configFileWriter.SetConfigValue($"customizations/multiSuitePublishTestResults/suites[{suiteRef.Index}]", $"{suiteClone.Name}");
                        }
                    }

                    if (suiteRef.Suite.Id != null)
                    {
                        ChangeById(suiteRef.Suite.Id.Value);
                    }
                    else
                    {
                        // A title such as "#42" is treated as suite ID 42; "#abc" fails to parse
                        // and falls through to a lookup by name.
                        if (suiteRef.Suite.TitleSearch is {} titleSearch && titleSearch.StartsWith("#") &&
                            int.TryParse(titleSearch.Substring(1), out var suiteId))
                        {
                            ChangeById(suiteId);
                        }
                        else if (suiteRef.Suite.TitleSearch != null)
                        {
                            ChangeByName(suiteRef.Suite.TitleSearch);
                        }
                        else if (suiteRef.Suite.Path != null)
                        {
                            // A path-only entry is first resolved to the original suite through
                            // the suite manager, and its numeric ID is then used to find the
                            // clone.
                            var testSuite = _testSuiteManager.GetTestSuite(suiteRef.Suite);
                            ChangeById(testSuite.Id.GetExistingNumericId());
                        }
                    }
                }

                // In any case, use the cloned Test Plan to publish.

                configFileWriter.SetConfigValue($"customizations/multiSuitePublishTestResults/testPlan", $"#{GetIdForConfig(_reLinkContext.DestinationTestPlanId)}");
            }

            // AppliedChanges holds path/value pairs, printed one per line as "path=value".
            if (context.ConfigFileWriter.AppliedChanges.Any())
            {
                context.Tracer.TraceTaskMessage(this, $"Applying changes...{Environment.NewLine}{string.Join(Environment.NewLine, context.ConfigFileWriter.AppliedChanges.Select(c => $"  {c.Item1}={c.Item2}"))}");
                // In dry-run mode the changes are still listed but Save is not called, so the file
                // stays unchanged.
                if (context.Settings.IsDryRun)
                {
                    context.Tracer.TraceInformation("Skip updating configuration file because dry-run mode is enabled.");
                }
                else
                {
                    context.ConfigFileWriter.Save();
                }
                context.Tracer.TraceTaskDoneMessage(this, "Done.");
            }
            else
            {
                context.Tracer.TraceTaskDoneMessage(this, "No change was needed.", TraceHighlight.Warning);
            }

            return TaskResult.Success;
        }

        /// <summary>
        /// A null section writes nothing, not even the plan. When present, the ID and title are
        /// handled separately, so both may be rewritten, and the section's testPlan is always
        /// pointed at the destination plan.
        /// </summary>
        private void UpdateTestSuiteConfiguration(TestSuiteConfiguration testSuiteConfiguration, string basePath, BelroDorConfigFileWriter configFileWriter)
        {
            if (testSuiteConfiguration != null)
            {
                if (testSuiteConfiguration.Id != null)
                {
                    var suiteClone = FindSuiteCloneById(testSuiteConfiguration.Id.Value);
                    if (suiteClone != null)
                    {
                        // The ID is written without a "#" prefix, while testPlan values elsewhere
                        // get one.
                        configFileWriter.SetConfigValue($"{basePath}/id", GetIdForConfig(suiteClone.Id));
                    }
                }

                if (testSuiteConfiguration.TitleSearch != null)
                {
                    var suiteClone = FindSuiteCloneByName(testSuiteConfiguration.TitleSearch);
                    // The name is written only when the clone's name differs from the configured
                    // title; an unchanged name adds no entry to AppliedChanges.
                    if (suiteClone != null && suiteClone.Name != testSuiteConfiguration.TitleSearch)
                    {
                        configFileWriter.SetConfigValue($"{basePath}/name", $"{suiteClone.Name}");
                    }
                }

                configFileWriter.SetConfigValue($"{basePath}/testPlan", $"#{GetIdForConfig(_reLinkContext.DestinationTestPlanId)}");
            }
        }

        /// <summary>
        /// Wraps the number as an existing suite identifier, compares it with the original suite
        /// IDs, and returns the first matching clone or null.
        /// </summary>
        private TestSuiteConfigReference FindSuiteCloneById(int id)
        {
            var suiteId = TestSuiteIdentifier.CreateExisting(id);

            var suiteClone = (
                from c in _reLinkContext.CloneOperationDetails.TestSuiteClones
                where c.Key.Id == suiteId
                select c.Value
            ).FirstOrDefault();
            return suiteClone;
        }

        /// <summary>
        /// Compares names exactly and case-sensitively; returns null when no original suite has
        /// that name.
        /// </summary>
        private TestSuiteConfigReference FindSuiteCloneByName(string name)
        {
            var suiteClone = (
                from c in _reLinkContext.CloneOperationDetails.TestSuiteClones
                where c.Key.Name == name
                select c.Value
            ).FirstOrDefault();
            return suiteClone;
        }

        /// <summary>
        /// Returns object because real identifiers produce a number, while dry-run identifiers,
        /// which have no numeric ID, are written in their string form.
        /// </summary>
        private object GetIdForConfig(WorkItemIdentifier identifier)
        {
            if (identifier.IsDryRun)
            {
                return identifier.ToString();
            }
            else
            {
                return identifier.GetExistingNumericId();
            }
        }

        /// <summary>
        /// Resolves the writer provider from the object container and reports whether it can supply
        /// a writer for this context.
        /// </summary>
        public static bool ShouldUpdateConfigurationFile(CommandContext context)
        {
            var provider = context.ObjectContainer.Resolve<IBelroDorConfigFileWriterProvider>();
            return provider.CanProvideWriter(context);
        }
    }

    /// <summary>
    /// Immutable name and suite-ID pair with value equality, used as the clone entries returned by
    /// the lookups above.
    /// </summary>
    public class TestSuiteConfigReference
    {
        public string Name { get; }
        public TestSuiteIdentifier Id { get; }

        public TestSuiteConfigReference(string name, TestSuiteIdentifier id)
        {
            // Both parts are required, which lets Equals and GetHashCode use them without null
            // checks.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        protected bool Equals(TestSuiteConfigReference other)
        {
            return Name == other.Name && Id.Equals(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means an instance of a derived type never equals a base
            // instance, keeping Equals symmetric.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((TestSuiteConfigReference) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the two hashes with a multiply and XOR inside unchecked, so an overflow
                // wraps instead of throwing.
                return (Name.GetHashCode() * 397) ^ Id.GetHashCode();
            }
        }
    }
}
