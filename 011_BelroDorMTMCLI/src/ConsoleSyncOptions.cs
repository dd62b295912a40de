/*
 * Holds the command-line options of the sync tool as bound by the CommandLine library and turns
 * them into the values the synchronizer uses. Each optional string option defaults to a bracketed
 * text, which the help screen shows. Its Get method compares against that text and then returns
 * null, an empty array or a derived value. Several Get methods resolve paths, expand environment
 * variables or throw BelroDorException for missing files and conflicting options. Consolidate
 * rewrites the automation setting and must run before the automation getters are read; GetPassword
 * may prompt on the console and keeps the answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommandLine;
using System.IO;
using System.Reflection;
using BelroDor.MTM.Interfaces;
using BelroDor.MTM.Interfaces.TagExpressions;

namespace BelroDor.MTM.CLI
{
    public class ConsoleSyncOptions : ConsoleUtils.IConsoleOptions
    {
        /// <summary>
        /// Defaults are compared by value, so a user who types one of these texts literally gets
        /// the same behaviour as leaving the option out.
        /// </summary>
        const string INTERACTIVE_PROMPT = "[interactive prompt]";
        const string TO_BE_ENTERED = "[to be entered]";
        const string DETECT_CURRENT_FOLDER = "[detect from current folder]";
        const string ALL_SCENARIOS = "[all scenarios]";
        const string ALL_AUTOMATED = "[all automated]";
        const string USE_BUNDLED = "[use bundled SpecFlow v2.0]";
        const string DO_NOT_SYNCHRONIZE_SUITE = "[don't add test cases to suite]";
        const string DO_NOT_CHANGE_STATE = "[don't change test case state]";
        const string BELRODOR_LIC = "[belrodor.lic]";
        const string NO_WI_LINKS = "[no work item links from tags]";
        const string NO_BRANCH_TAGS = "[no branch tags]";
        const string DEFAULT_AREA = "[root area]";
        const string DEFAULT_ITERATION = "[root iteration]";
        const string NO_FORCE = "[no force]";
        const string USE_PROJECT_FILE = "[use project file]";
        /// <summary>
        /// Not a default: a --listFilePath value matched case-insensitively to read the list from
        /// standard input.
        /// </summary>
        const string USE_STANDARD_INPUT = "STDIN";

        [Option("projectFilePath", HelpText = "The path of the SpecFlow project file, absolute path or relative to the current folder, e.g. 'MyProject.Specs\\MyProject.Specs.csproj'. Use --listFilePath for non-SpecFlow projects.", Required = false,
            Default = DETECT_CURRENT_FOLDER)]
        public string ProjectFilePath { get; set; }

        [Option("listFilePath", HelpText = "The path of a text file listing all feature files to be synchronized (one per line). Specify 'STDIN' for reading the file list from the standard input (for command pipelining). The feature file pathes can be either absolute paths or relative to the folder of the text file.", Required = false,
            Default = USE_PROJECT_FILE)]
        public string ListFilePath { get; set; }

        [Option("tfsUrl", HelpText = "The TFS project URL, e.g. https://myaccount.visualstudio.com/DefaultCollection/MyProject", Required = true)]
        public string TfsProjectUrl { get; set; }

        [Option("user", HelpText = "The TFS user name.", Required = false,
            Default = INTERACTIVE_PROMPT)]
        public string UserName { get; set; }

        [Option("password", HelpText = "The password for the TFS user.", Required = false,
            Default = TO_BE_ENTERED)]
        public string Password { get; set; }

        /// <summary>
        /// DefaultCulture and TestCaseTagPrefix carry no Option attribute, so the parser never sets
        /// them.
        /// </summary>
        public System.Globalization.CultureInfo DefaultCulture { get; set; }

        public string TestCaseTagPrefix { get; set; }

        [Option('s', "buildServerMode",
            HelpText = "If specified, only those changes will be performed that do not need any change in the local feature file. Linking new scenarios or synchronizing back changes from MTM are skipped.",
            Default = false, Required = false)]
        public bool BuildServerMode { get; set; }

        [Option("specFlowGeneratorFolder",
            HelpText = "The path of the SpecFlow generator folder used by the project, that is usually the 'tools' folder of the SpecFlow NuGet package, e.g. 'packages\\SpecFlow.2.0.0\\tools'.",
            Default = USE_BUNDLED, Required = false)]
        public string SpecFlowGeneratorFolder { get; set; }

        [Option("tags",
            HelpText = "A tag expression (https://docs.cucumber.io/tag-expressions/) of scenarios that should be included in synchronization (e.g. 'not @ignore' or '@done and not (@ignored or @planned)').",
            Default = ALL_SCENARIOS, Required = false)]
        public string TagFilter { get; set; }

        [Option("skipAutomation", HelpText = "A comma separated list of tag names or a tag expression (https://docs.cucumber.io/tag-expressions/) that should be excluded from automation (e.g. '@manual,@planned') or 'ALL' to disable synchronizing automation.", 
            Default = ALL_AUTOMATED, Required = false)]
        public string SkipAutomationForTags { get; set; }

        [Option("wiLinksFromTags", HelpText = "A comma separated list of tag name prefixes that should be used to establish a work item link, e.g. 'wi' for @wi:123 tags. Specifying 'wi/Child' crates a child relationship for the 'wi' prefix. By default, 'Tests' work item type is created.",
            Default = NO_WI_LINKS, Required = false)]
        public string WorkItemLinkPrefixes { get; set; }

        [Option("branchTagPrefix", HelpText = "An additional tag prefix to be used to link the test cases if they have changed, e.g. 'tc.mybranch' for '@tc.mybranch:123' tags. This is useful for synchronizing scenarios to (temporary) test cases from a branch. (experimental)",
            Default = NO_BRANCH_TAGS, Required = false)]
        public string BranchTagPrefix { get; set; }

        [Option("testSuite", HelpText = "The title or the ID of the static test suite to be synchronized, e.g. 'My Suite' or '#1234'",
            Default = DO_NOT_SYNCHRONIZE_SUITE, Required = false)]
        public string TestSuite { get; set; }

        [Option('b', "backSync", HelpText = "If specified, changes made to the test cases in MTM are synchronized back to the feature file",
            Default = false, Required = false)]
        public bool BackSync { get; set; }

        [Option('n', "backSyncNewTestCases", HelpText = "If specified, new test cases added to the specified test suite in MTM are synchronized back to new feature files",
            Default = false, Required = false)]
        public bool BackSyncNewTestCases { get; set; }

        [Option("useExpectedResult", HelpText = "If specified, 'Then' steps will be synchronized to the 'Expected result' field of the test case steps",
            Default = false, Required = false)]
        public bool UseExpectedResultForThenSteps { get; set; }

        [Option("syncDataTableAsText", HelpText = "If specified, DataTables will be synchronized as plain text instead of HTML tables",
            Default = false, Required = false)]
        public bool SynchronizeDataTableAsPlainText { get; set; }

        [Option("doNotPrefixBackgroundSteps", HelpText = "If specified, 'Background' steps will not be synchronized with the 'Background:' prefix",
            Default = false, Required = false)]
        public bool DoNotPrefixBackgroundSteps { get; set; }

        [Option("modifiedState", HelpText = "A state value (e.g. 'Design') to set test case state to when modifying a test case in MTM. Useful for setting back 'Ready' test cases to 'Design' on change.",
            Default = DO_NOT_CHANGE_STATE, Required = false)]
        public string ModifiedTestCaseState { get; set; }

        [Option("areaPathForCreate", HelpText = "The area path to set for newly created test cases (e.g. '\\MyArea'). The project name prefix can be omitted.",
            Default = DEFAULT_AREA, Required = false)]
        public string AreaPathForCreate { get; set; }

        [Option("iterationPathForCreate", HelpText = "The iteration path to set for newly created test cases (e.g. '\\Iteration1'). The project name prefix can be omitted.",
            Default = DEFAULT_ITERATION, Required = false)]
        public string IterationPathForCreate { get; set; }

        [Option("license", HelpText = "The path to the license file, can be relative to the project folder.",
            Default = BELRODOR_LIC, Required = false)]
        public string LicenseFilePath { get; set; }

        [Option('v', "verbose", HelpText = "If specified, error messages and trace information will be displayed more in detail.",
            Default = false, Required = false)]
        public bool Verbose { get; set; }

        [Option("disableStats", HelpText = "If specified, BelroDor will not collect anonymous error diagnostics and statistics.",
            Default = false, Required = false)]
        public bool DisableStats { get; set; }

        [Option("force", HelpText = "If specified, BelroDor update test cases even if there is no local change and the test case was not modified remotely. Useful after configuration change. Same as '--forceLevel 1'",
            Default = false, Required = false)]
        public bool Force { get; set; }

        /// <summary>
        /// Any failure, whether in splitting the project URL or in building the Uri, is rethrown as
        /// a BelroDorException that quotes the given URL and keeps the cause as its inner
        /// exception.
        /// </summary>
        public Uri GetTfsCollectionUrl()
        {
            try
            {
                string tfsCollectionUrlString;
                string projectName;
                ParseTfsProjectUrl(out tfsCollectionUrlString, out projectName);
                return new Uri(tfsCollectionUrlString);
            }
            catch (Exception ex)
            {
                throw new BelroDorException(string.Format("Invalid TFS/VSTS project URL: {0}", TfsProjectUrl), ex);
            }
        }

        /// <summary>
        /// Only 'true' or 'all', in any letter case, switch automation off completely. The
        /// bracketed default and tag lists yield false, and Consolidate writes 'ALL' to force the
        /// off state.
        /// </summary>
        public bool GetSkipAutomation()
        {
            return "true".Equals(SkipAutomationForTags, StringComparison.InvariantCultureIgnoreCase) ||
                   "all".Equals(SkipAutomationForTags, StringComparison.InvariantCultureIgnoreCase);
        }

        public ITagExpression GetSkipAutomatonForTags()
        {
            if (SkipAutomationForTags == ALL_AUTOMATED)
                return null;

            if (GetSkipAutomation())
                return null;

            return CommaSeparatedTagExpressionParser.ParseExpression(SkipAutomationForTags);
        }

        /// <summary>
        /// Null stands for no filter, so all scenarios are included; otherwise the text is parsed
        /// by the same parser as the skip list.
        /// </summary>
        public ITagExpression GetTagFilter()
        {
            if (TagFilter == ALL_SCENARIOS)
                return null;

            return CommaSeparatedTagExpressionParser.ParseExpression(TagFilter);
        }

        /// <summary>
        /// Unlike GetTfsCollectionUrl, this method never throws: a URL that cannot be parsed yields
        /// the text '???', which NormalizePath then uses as the prefix to strip.
        /// </summary>
        public string GetProjectName()
        {
            try
            {
                string tfsCollectionUrlString;
                string projectName;
                ParseTfsProjectUrl(out tfsCollectionUrlString, out projectName);
                return projectName;
            }
            catch (Exception)
            {
                return "???";
            }
        }

        /// <summary>
        /// Null tells the caller to ask for credentials interactively; otherwise %VAR% references
        /// are expanded, so the name can come from the environment.
        /// </summary>
        public string GetUserName()
        {
            if (UserName == INTERACTIVE_PROMPT)
                return null;
            return Environment.ExpandEnvironmentVariables(UserName);
        }

        /// <summary>
        /// Returns null whenever the user name is left to the interactive prompt, whatever
        /// --password holds. A missing password is asked for once with masked input, trimmed and
        /// stored back into Password, so later calls do not prompt again; ESC propagates
        /// OperationCanceledException. The typed or given value then has its %VAR% references
        /// expanded.
        /// </summary>
        public string GetPassword()
        {
            if (UserName == INTERACTIVE_PROMPT)
                return null;
            if (Password == TO_BE_ENTERED)
            {
                // If the feature list was read from redirected standard input, that stream has
                // already ended here. ReadPassword then gets no line and cancels, unless
                // --password was given.
                Console.Write("Password for user '{0}' (ESC to cancel): ", UserName);
                Password = ConsolePasswordHelper.ReadPassword().Trim();
            }
            return Environment.ExpandEnvironmentVariables(Password);
        }

        /// <summary>
        /// The project file folder wins over the list file folder, which wins over the current
        /// directory. With a STDIN list, GetListFilePath gives null, so the current directory is
        /// used. Both path getters throw if their file does not exist.
        /// </summary>
        public string GetRootFolder()
        {
            var projectFilePath = GetProjectFilePath();
            if (projectFilePath != null)
                return Path.GetDirectoryName(projectFilePath);
            
            var listFilePath = GetListFilePath();
            if (listFilePath != null)
                return Path.GetDirectoryName(listFilePath);

            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Null for the default and for STDIN, since neither names a file on disk.
        /// </summary>
        private string GetListFilePath()
        {
            if (ListFilePath == USE_PROJECT_FILE || USE_STANDARD_INPUT.Equals(ListFilePath, StringComparison.CurrentCultureIgnoreCase))
                return null;

            return EnsureFullFilePath(ListFilePath, "--listFilePath");
        }

        public string GetProjectFilePath()
        {
            if (ProjectFilePath == DETECT_CURRENT_FOLDER)
                return null;

            return EnsureFullFilePath(ProjectFilePath, "--projectFilePath");
        }

        /// <summary>
        /// Relative paths are resolved against the current directory, not the root folder. A
        /// missing file throws with a message naming the option, e.g. '--listFilePath'.
        /// </summary>
        private string EnsureFullFilePath(string filePath, string parameterName)
        {
            var fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath))
                throw new BelroDorException(string.Format("Unable to access file '{0}'. Please make sure you specify a path for an existing file for the {1} option.", fullPath, parameterName));
            return fullPath;
        }

        /// <summary>
        /// Null means the project file supplies the features. Standard input is read until it ends,
        /// so a pipe must close before the sync starts; a list file is read as UTF-8.
        /// </summary>
        public string[] GetFeatureFileList()
        {
            if (ListFilePath == USE_PROJECT_FILE)
                return null;

            string[] fileList;
            if (USE_STANDARD_INPUT.Equals(ListFilePath, StringComparison.CurrentCultureIgnoreCase))
            {
                var list = new List<string>();
                string line;
                while ((line = Console.ReadLine()) != null)
                    list.Add(line);
                fileList = list.ToArray();
            }
            else
            {
                fileList = File.ReadAllLines(GetListFilePath(), Encoding.UTF8);
            }

            // Blank lines are dropped and the rest is trimmed before the '#' check, so '  #
            // old.feature' counts as a comment and is skipped. Paths are returned as written, not
            // resolved.
            return fileList
                   .Where(l => !String.IsNullOrWhiteSpace(l))
                   .Select(l => l.Trim())
                   .Where(l => !l.StartsWith("#"))
                   .ToArray();
        }

        public string GetTestSuite()
        {
            if (TestSuite == DO_NOT_SYNCHRONIZE_SUITE)
                return null;
            return TestSuite;
        }

        public string GetModifiedTestCaseState()
        {
            if (ModifiedTestCaseState == DO_NOT_CHANGE_STATE)
                return null;
            return ModifiedTestCaseState;
        }

        /// <summary>
        /// The bundled generator is looked for next to this executable: CodeBase is a file URI, and
        /// its LocalPath turns it into a folder path. A given folder is made absolute against the
        /// current directory without checking that it exists.
        /// </summary>
        public string GetSpecFlowGeneratorFolder()
        {
            if (SpecFlowGeneratorFolder == USE_BUNDLED)
            {
                return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            }

            return Path.GetFullPath(SpecFlowGeneratorFolder);
        }

        private void ParseTfsProjectUrl(out string tfsCollectionUrl, out string projectName)
        {
            Utils.ParseTfsProjectUrl(TfsProjectUrl, out tfsCollectionUrl, out projectName);
        }

        /// <summary>
        /// Checked on read: asking for new test cases without both --backSync and a test suite
        /// throws, so the caller gets the error when it reads this value.
        /// </summary>
        public bool GetBackSyncNewTestCases()
        {
            if (!BackSyncNewTestCases)
                return false;

            if (!BackSync || GetTestSuite() == null)
            {
                throw new BelroDorException("The --backSyncNewTestCases option can only be used if both --backSync and --testSuite are specified.");
            }

            return true;
        }

        /// <summary>
        /// Throws when combined with --backSync; otherwise returns the flag as given.
        /// </summary>
        public bool GetSynchronizeDataTableAsPlainText()
        {
            if (SynchronizeDataTableAsPlainText && BackSync)
            {
                throw new BelroDorException("The --syncDataTableAsText option cannot be used together with --backSync currently.");
            }

            return SynchronizeDataTableAsPlainText;
        }

        /// <summary>
        /// The default 'belrodor.lic' in the root folder is returned without an existence check. A
        /// given path is combined with the root folder first. Path.Combine returns an absolute
        /// second part unchanged, so absolute paths also work, and that file must exist.
        /// </summary>
        public string GetLicenseFilePath()
 {
            if (LicenseFilePath == BELRODOR_LIC)
                return Path.Combine(GetRootFolder(), "belrodor.lic");
            return EnsureFullFilePath(Path.Combine(GetRootFolder(), LicenseFilePath), "--license");
        }

        public WorkItemLinkSpecification[] GetWorkItemLinkPrefixes()
        {
            if (WorkItemLinkPrefixes == NO_WI_LINKS)
                return new WorkItemLinkSpecification[0];
            return
                WorkItemLinkPrefixes.Split(',')
                    .Select(CreateLinkSpec)
                    .ToArray();
        }

        /// <summary>
        /// Text before the first '/' becomes the prefix, trimmed and with any leading '@' removed.
        /// The second part, if there is one, is the link type, and any further parts are ignored; a
        /// missing type stays null.
        /// </summary>
        public static WorkItemLinkSpecification CreateLinkSpec(string linkSpec)
        {
            var parts = linkSpec.Split('/');
            return new WorkItemLinkSpecification
            {
                Prefix = parts[0].Trim().TrimStart('@'),
                Type = parts.Length < 2 ? null : parts[1].Trim()
            };
        }

        /// <summary>
        /// TrimEnd removes every trailing colon before one is added, so 'tc.mybranch',
        /// 'tc.mybranch:' and 'tc.mybranch::' all give 'tc.mybranch:'.
        /// </summary>
        public string GetBranchTagPrefix()
        {
            if (BranchTagPrefix == NO_BRANCH_TAGS)
                return null;
            return BranchTagPrefix.TrimEnd(':') + ":";
        }

        public string GetAreaPathForCreate()
        {
            if (AreaPathForCreate == DEFAULT_AREA)
                return null;

            return NormalizePath(AreaPathForCreate);
        }

        public string GetIterationPathForCreate()
        {
            if (IterationPathForCreate == DEFAULT_ITERATION)
                return null;

            return NormalizePath(IterationPathForCreate);
        }

        /// <summary>
        /// Strips a leading project name, compared case-insensitively, and makes sure the result
        /// starts with a backslash. With project 'MyProject', both 'MyProject\Area1' and 'Area1'
        /// become '\Area1'.
        /// </summary>
        private string NormalizePath(string path)
        {
            string projectName = GetProjectName();
            if (path.StartsWith(projectName, StringComparison.CurrentCultureIgnoreCase))
                path = path.Substring(projectName.Length);
            if (!path.StartsWith(@"\"))
                path = @"\" + path;
            return path;
        }

        /// <summary>
        /// Only levels 0 and 1 can come from the command line.
        /// </summary>
        public int GetForceSynchonizationLevel()
        {
            return Force ? 1 : 0;
        }

        public bool GetPrefixBackgroundSteps()
        {
            return !DoNotPrefixBackgroundSteps;
        }

        /// <summary>
        /// Decided by whether the collection URL's host ends in '.visualstudio.com'; an invalid URL
        /// throws as in GetTfsCollectionUrl.
        /// </summary>
        public bool GetIsVsts()
        {
            return GetTfsCollectionUrl().Host.EndsWith(".visualstudio.com", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Any --listFilePath, STDIN included, turns automation off by writing 'ALL', which
        /// GetSkipAutomation and GetSkipAutomatonForTags then read. If automation was already off,
        /// nothing is printed or changed.
        /// </summary>
        public void Consolidate()
        {
            if (ListFilePath != USE_PROJECT_FILE && !GetSkipAutomation())
            {
                Console.WriteLine("Synchronizing automation is disabled because '--listFilePath' option was used...");
                SkipAutomationForTags = "ALL";
            }
        }
    }
}
