/*
 * Holds the settings for one synchronization run as a mutable object behind ISyncSettings. Reads
 * of the resolved configuration fail until one has been assigned. Most members are plain
 * auto-properties, but a few derive values from others: the project URL is built from the
 * collection URL and the team project name, and interactive authentication is inferred from a
 * missing user name. SyncSettingsExtensions lets code that holds the interface get back this
 * concrete class.
 */
using System;
using System.Globalization;
using System.Net;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Expressions;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.TfsIntegration;
using BelroDor.AzureDevOps.TfsIntegration.TypedWrappers;
using BelroDor.AzureDevOps.Tracing;

namespace BelroDor.AzureDevOps
{
    public class SyncSettings : ISyncSettings
    {
        /// <summary>
        /// Stays null until a resolved configuration is assigned; IsConfigurationResolved and the
        /// Configuration getter both depend on this null check.
        /// </summary>
        private BelroDorConfiguration _configuration = null;

        public bool IsConfigurationResolved => _configuration != null;
        public BelroDorConfiguration Configuration
        {
            get
            {
                // Throws InvalidOperationException while no configuration has been assigned, so
                // this getter never hands out a null configuration.
                AssertConfigurationResolved();
                return _configuration;
            }
            // Accepts null, which puts the object back into the unresolved state.
            set { _configuration = value; }
        }

        public string BaseFolder { get;  set; }

        public BelroDorProduct Product { get;  set; }
        public OutputLevel OutputLevel { get;  set; }
        public string LicenseFilePath { get;  set; }
        public bool DisableStats { get;  set; }
        public ITagExpression TagFilter { get;  set; }
        public int ForceSynchronizationLevel { get;  set; }
        public ConflictResolutionResult ForceConflictResult { get;  set; }
        public bool IsDryRun { get;  set; }
        public ITagExpression TagScope { get;  set; }
        public ISourceFileExpression SourceFileScope { get;  set; }
        public CultureInfo ConfiguredDefaultFeatureLanguage { get;  set; }

        /// <summary>
        /// Falls back to en-US when no language was configured, creating a new CultureInfo on each
        /// read in that case.
        /// </summary>
        public CultureInfo DefaultFeatureLanguage => ConfiguredDefaultFeatureLanguage ?? new CultureInfo("en-US");
        public Uri TfsCollectionUrl { get;  set; }
        public string TeamProjectName { get;  set; }
        public SecurityProtocolType? SecurityProtocol { get;  set; }
        public bool IsVsts { get;  set; }
        public bool IsPATAuthentication { get;  set; }
        public string UserName { get;  set; }
        public string Password { get;  set; }
        /// <summary>
        /// Only a null user name selects interactive sign-in; an empty string still counts as a
        /// supplied user name.
        /// </summary>
        public bool IsInteractiveAuthentication => UserName == null;
        /// <summary>
        /// Requires TfsCollectionUrl to be set. Trailing slashes are trimmed so exactly one
        /// separator sits before the encoded project name; for example, a collection URL ending in
        /// /coll/ with project My Project gives a URL ending in /coll/My%20Project.
        /// </summary>
        public string TfsProjectUrl => TfsCollectionUrl.AbsoluteUri.TrimEnd('/') + "/" + CorrectUrlEncode(TeamProjectName);

        private string CorrectUrlEncode(string urlPart)
        {
            // WebUtility.UrlEncode writes spaces as '+', which fits form data but not URL paths,
            // so each '+' is turned into %20. A literal plus in the input is already encoded as
            // %2B and is unaffected, and a null part stays null.
            return WebUtility.UrlEncode(urlPart)?.Replace("+", "%20");
        }

        public ITfsInteractiveCredentialsProvider InteractiveCredentialsProvider { get;  set; }
        public bool WasInteractiveCredentialsProviderUsed { get;  set; }
        public string TestCaseTagPrefix { get;  set; }
        public bool DisableLocalChanges { get;  set; }
        /// <summary>
        /// These non-null defaults, together with those on the tag and prefix settings below, make
        /// the members usable without ever being assigned.
        /// </summary>
        public WorkItemTypes WorkItemTypes { get; set; } = new WorkItemTypes();
        public ITagSynchronization TagSynchronization { get; set; } = new SetTagSynchronization();
        public bool PrefixBackgroundSteps { get; set; } = true;
        public bool PrefixTitle { get; set; } = true;
        public WorkItemLinkSpecification[] WorkItemLinkPrefixes { get; set; }
        public string AreaPathForCreate { get; set; }
        public string IterationPathForCreate { get; set; }
        public bool UseExpectedResultForThenSteps { get; set; }
        public bool SynchronizeDataTableAsPlainText { get; set; }
        public ITagExpression StateCondition { get; set; }
        public ITagExpression AutomationCondition { get; set; }
        public bool EnableCreatingScenariosForNewTestCases { get; set; }
        public string SpecFlowGeneratorFolder { get;  set; }
        public string BranchTagPrefix { get;  set; }
        public ITagTransformation TagTransformation { get; set; } = new IdenticalTagTransformation();
        public ITagExpression IgnoredTestCaseTags { get;  set; }
        public ITagExpression SupportedLocalTags { get; set; }
        public ITagExpression ResetStateCondition { get; set; }
        public ISourceFileExpression SourceFileFilter { get; set; }
        public bool AddDescriptionForNewFeatureFiles { get; set; } = true;

        private void AssertConfigurationResolved()
        {
            if (!IsConfigurationResolved)
                throw new InvalidOperationException("The configuration has not been resolved yet");
        }
    }

    public static class SyncSettingsExtensions
    {
        /// <summary>
        /// Performs a direct cast, so an ISyncSettings implemented by any other class throws
        /// InvalidCastException, while a null argument returns null.
        /// </summary>
        public static SyncSettings AsSyncSettings(this ISyncSettings syncSettings)
        {
            return (SyncSettings) syncSettings;
        }
    }
}
