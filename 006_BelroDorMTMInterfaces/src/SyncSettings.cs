/*
 * Collects the options of one synchronization run as settable properties: project and feature file
 * locations, the server connection and credentials, tag rules, test case defaults, flags, and
 * factories for the server connector and the project loader. Most properties start as null, false
 * or zero until a caller sets them, while a few below start with defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using BelroDor.MTM.Interfaces.TagExpressions;
using BelroDor.MTM.Interfaces.TfsIntegration;

namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// Holds every run setting of one synchronization in one place.
    /// </summary>
    public class SyncSettings
    {
        public string ProjectFilePath { get; set; }
        public string RootFolder { get; set; }
        /// <summary>
        /// Null when the feature files come from the project file.
        /// </summary>
        public string[] FeatureFileList { get; set; }
        public Uri TfsCollectionUrl { get; set; }
        public string TeamProjectName { get; set; }
        public bool IsVsts { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Only null counts as interactive; an empty user name still selects user name and password
        /// authentication, and Password plays no part in the choice.
        /// </summary>
        public bool IsInteractiveAuthentication => UserName == null;
        /// <summary>
        /// A trailing slash on the collection URL is trimmed so the join never yields a double
        /// slash; spaces of the project name are written as %20.
        /// </summary>
        public string TfsProjectUrl => TfsCollectionUrl.AbsoluteUri.TrimEnd('/') + "/" + WebUtility.UrlEncode(TeamProjectName)?.Replace("+", "%20");
        public CultureInfo DefaultCulture { get; set; }
        public string TestCaseTagPrefix { get; set; }
        public bool SetAutomation { get; set; }
        public ITagExpression SkipAutomationForTags { get; set; }
        public ITagExpression TagFilter { get; set; }
        public WorkItemLinkSpecification[] WorkItemLinkPrefixes { get; set; }
        public string BranchTagPrefix { get; set; }
        public bool BuildServerMode { get; set; }
        public string SpecFlowGeneratorFolder { get; set; }
        public string TestSuite { get; set; }
        public string ModifiedTestCaseState { get; set; }
        public string AreaPathForCreate { get; set; }
        public string IterationPathForCreate { get; set; }
        public bool BackSync { get; set; }
        public string LicenseFilePath { get; set; }
        public bool Verbose { get; set; }
        public bool DisableStats { get; set; }
        public bool UseExpectedResultForThenSteps { get; set; }
        public bool SynchronizeDataTableAsPlainText { get; set; }
        public int ForceSynchonizationLevel { get; set; }
        /// <summary>
        /// Unlike the other flags this one starts as true, so it has to be set to false explicitly
        /// to turn it off.
        /// </summary>
        public bool PrefixBackgroundSteps { get; set; } = true;

        /// <summary>
        /// Output goes to the console unless a caller assigns another writer, such as a
        /// StringWriter to capture it.
        /// </summary>
        public TextWriter OutputWriter { get; set; } = Console.Out;
        /// <summary>
        /// Tags use SetTagSynchronization and remaining suite test cases use
        /// RemoveRemainingTestCasesSinchronization unless a caller replaces them.
        /// </summary>
        public ITagSynchronization TagSynchronization { get; set; } = new SetTagSynchronization();
        public ITestSuiteRemainingTestCasesSinchronization TestSuiteRemainingTestCasesSinchronization { get; set; } = new RemoveRemainingTestCasesSinchronization();
        /// <summary>
        /// Both factories have no default and stay null until assigned, so invoking one earlier
        /// throws a NullReferenceException.
        /// </summary>
        public Func<ITfsConnector> CreateTfsConnector { get; set; }
        public Func<IBddProjectLoader> CreateSyncProjectLoader { get; set; }
    }
}
