/*
 * Holds the options that drive a synchronization run: scope and filter expressions, force level,
 * the remote project connection, tag handling, field updaters and requirement synchronization
 * specs. Configuration is guarded, so reading it before a value is assigned throws
 * InvalidOperationException; callers can check IsConfigurationResolved first. Several members
 * start with non-null defaults, such as the set tag synchronization, the identical tag
 * transformation, an empty updater list and an empty requirement array. Others are derived:
 * DefaultFeatureLanguage falls back to en-US, and TeamProjectName and TfsProjectUrl repeat the
 * remote project fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using BelroDor.Configuration;
using BelroDor.Expressions;
using BelroDor.Integration.Authentication;
using BelroDor.Integration.FieldUpdaters;
using BelroDor.Synchronization;
using BelroDor.Tracing;

namespace BelroDor
{
    public partial class BelroDorSettings : IBelroDorSettings
    {
        /// <summary>
        /// Named values for ForceSynchronizationLevel; that property is a plain int, so these name
        /// only 0 through 4 and nothing limits it to them.
        /// </summary>
        public class ForceLevels
        {
            public const int NotForced = 0;
            public const int ForceIfRemoteHashDifferent = 1;
            public const int ForceTryUpdate = 2;
            public const int ForceRunUpdateOnlyChanges = 3;
            public const int ForceSaveTestCaseEvenIfAppearsUnchanged = 4;
        }

        /// <summary>
        /// Stays null until the Configuration setter runs, and IsConfigurationResolved tests
        /// exactly this.
        /// </summary>
        private BelroDorConfiguration _configuration;

        public bool IsConfigurationResolved
        {
            get { return _configuration != null; }
        }

        public BelroDorConfiguration Configuration
        {
            // Fails fast rather than returning null. The setter does no check, so assigning null
            // makes the settings unresolved again.
            get
            {
                AssertConfigurationResolved();

                return _configuration;
            }
            set { _configuration = value; }
        }

        public string BaseFolder { get; set; }
        public BelroDorProduct Product { get; set; }
        public OutputLevel OutputLevel { get; set; }
        public string LicenseKey { get; set; }
        public string LicenseFilePath { get; set; }
        public bool DisableStats { get; set; }
        public ILocalTestCaseExpression LocalTestCaseFilter { get; set; }
        public ILocalTestCaseExpression SourceFileFilter { get; set; }
        /// <summary>
        /// When true, the container task may skip a file by SourceFileFilter before parsing, and
        /// may skip a container whose tests are all filtered out or out of scope.
        /// </summary>
        public bool CanSkipContainersOnFilter { get; set; }
        public bool TreatWarningsAsErrors { get; set; }
        public string[] SuppressedWarningCodes { get; set; }
        public int ForceSynchronizationLevel { get; set; }
        public ConflictResolutionResult ForceConflictResult { get; set; }
        public bool IsDryRun { get; set; }

        public ITagSynchronization TagSynchronization { get; set; } = new SetTagSynchronization();
        public bool PrefixBackgroundSteps { get; set; } = true;
        public bool PrefixTitle { get; set; } = true;

        public List<FieldUpdater> FieldUpdaters { get; set; } = new List<FieldUpdater>();

        public ILocalTestCaseExpression TagScope { get; set; }
        /// <summary>
        /// Evaluated per source file before parsing. When it is set it decides the skip alone, and
        /// SourceFileFilter is not consulted.
        /// </summary>
        public ILocalTestCaseExpression SourceFileScope { get; set; }

        public bool AddDescriptionForNewFeatureFiles { get; set; } = true;

        public System.Globalization.CultureInfo ConfiguredDefaultFeatureLanguage { get; set; }

        /// <summary>
        /// Builds a new en-US CultureInfo on each read when no language is configured.
        /// </summary>
        public CultureInfo DefaultFeatureLanguage => ConfiguredDefaultFeatureLanguage ?? new CultureInfo("en-US");

        public string RemoteProjectUrl { get; set; }
        public string RemoteProjectName { get; set; }
        public string RemoteServerUrl { get; set; }
        /// <summary>
        /// Both aliases just return the remote project fields, so setting those is enough.
        /// </summary>
        public string TeamProjectName => RemoteProjectName;
        public string TfsProjectUrl => RemoteProjectUrl;
        public SecurityProtocolType? SecurityProtocol { get; set; }
        public bool IsAdoCloudService { get; set; }

        public AuthenticationSettings Authentication { get; set; }

        public string TestCaseTagPrefix { get; set; }
        public bool DisableLocalChanges { get; set; }
        public WorkItemLinkSpecification[] WorkItemLinkPrefixes { get; set; }
        public bool UseExpectedResultForThenSteps { get; set; }
        public bool SynchronizeDataTableAsPlainText { get; set; }
        public ILocalTestCaseExpression AutomationCondition { get; set; }
        public ITagTransformation TagTransformation { get; set; } = new IdenticalTagTransformation();
        /// <summary>
        /// The explicit interface member exposes the concrete list through IEnumerable covariance,
        /// so no copy is made.
        /// </summary>
        IEnumerable<IFieldUpdater> IBelroDorSettings.FieldUpdaters => FieldUpdaters;
        public bool EnableCreatingScenariosForNewTestCases { get; set; }
        public string BranchTagPrefix { get; set; }
        /// <summary>
        /// Starts as an empty array so callers can enumerate it without a null check.
        /// </summary>
        public RequirementSynchronizationSpecification[] RequirementSynchronizations { get; set; } = Array.Empty<RequirementSynchronizationSpecification>();
        public ITagNameExpression IgnoredTestCaseTags { get; set; }
        public ITagNameExpression SupportedLocalTags { get; set; }
        public ILocalTestCaseExpression ResetStateCondition { get; set; }
        /// <summary>
        /// Guard used by the Configuration getter; the exception message is fixed.
        /// </summary>
        private void AssertConfigurationResolved()
        {
            if (!IsConfigurationResolved)
            {
                throw new InvalidOperationException("The configuration has not been resolved yet");
            }
        }
    }
}
